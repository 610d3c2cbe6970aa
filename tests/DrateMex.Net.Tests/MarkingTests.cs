using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Caliburn.Micro;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;
using DrateMex.Net.Client.Models.Inventory;
using Marking.Server;
using Xunit;
using Address = DrateMex.Net.Client.Models.Address;
using Document = DrateMex.Net.Client.Models.HonestSign.Xml.Document;

namespace DrateMex.Net.Tests
{
	// Medicine marking: the XML documents, sending through HsClient to the marking-system stand-in with the test
	// signature (LocalSettings.DebugUseTestSign, a certificate of CurrentUser\My), receipts, incoming 601, code states.
	// The marking screens (UploadMarking and its tabs) derive from SlimScreen and do not load under Mono, so the
	// tests make the calls their builders and ProcessTicket make.
	public class MarkingTests : IDisposable
	{
		private const string Gtin = "04601234567893";
		private const string Pharmacy = "00000000100001";
		private const string Supplier = "00000000200001";
		private static readonly DateTime Day = new DateTime(2026, 3, 5);
		private readonly MarkingServer server = new MarkingServer(18310).Start();
		private readonly HsClient client;

		public MarkingTests()
		{
			server.AddClient("pharmacy", "secret", server.AddMember("Аптека", "7701000001", Pharmacy));
			server.AddMember("Поставщик", "7702000002", Supplier);
			TestCertificate.Get();
			var label = DigitalSignature.GetListCertificate().First(x => x.StartsWith(TestCertificate.Name));
			var settings = new Settings { HsUrl = server.Url.ToString(), HsClientId = "pharmacy", HsClientSecret = "secret", HsCert = label };
			client = new HsClient(settings, null, new LocalSettings { DebugUseTestSign = true }, null);
			client.Validate();
		}

		public void Dispose()
		{
			client.Dispose();
			server.Dispose();
		}

		private static string Code(int n) => Gtin + "SERIAL" + n.ToString("0000000");

		private static OrderDetail[] Orders(params int[] codes)
			=> codes.Select(x => new OrderDetail { SgtinId = Code(x), Cost = 100.5m, Vat = 9.14m }).ToArray();

		[Fact]
		public void Sent_document_types_read_back_the_same()
		{
			var now = new DateTime(2026, 3, 5, 10, 11, 12, DateTimeKind.Local);
			var items = new SsccOrSgtin[] { new SgtinValue { Value = Code(1) }, new SsccValue { Value = "046012345678901234" } };
			var bodies = new BaseDocument[] {
				new _415_MoveOrder { SubjectId = Pharmacy, ReceiverId = Supplier, OperationDate = now, DocumentNumber = "N1", DocumentDate = Day,
					TurnoverType = TurnoverType.Sale, FundsType = FundsType.Own, ContractType = ContractType.Sale, Orders = new ShipmentOrder { Items = Orders(1, 2) } },
				new _416_RecipientReceived { SubjectId = Pharmacy, ShipperId = Supplier, OperationDate = now, DocumentNumber = "N2", DocumentDate = Day,
					ReceiveType = ReceiveType.Receipt, FundsType = FundsType.Own, ContractType = ContractType.Sale,
					Orders = new ReceiveOrder { Items = Orders(1).Append(new OrderDetail { SsccDetail = new SsccDetail { Sscc = "046012345678901234" } }).ToArray() } },
				new _417_MoveDefective { SubjectId = Pharmacy, ReceiverId = Supplier, OperationDate = now, DocumentNumber = "N3", DocumentDate = Day,
					SgtinSscc = new SgtinSsccDetail { Sgtin = new[] { Code(1) }, Sscc = new[] { "046012345678901234" } } },
				new _431_MovePlace { SubjectId = Pharmacy, ReceiverId = "00000000100002", OperationDate = now, DocumentNumber = "N4", DocumentDate = Day,
					Orders = new MoveOrderDetail { Items = items } },
				new _441_MoveUnregisteredOrder { SubjectId = Pharmacy, OperationDate = now, ContractType = ContractType.Sale, DocumentNumber = "N5", DocumentDate = Day,
					Receiver = new ReceiverInfo { Info = new ReceiverInn { Inn = new UlInn { Inn = "7703000003", Kpp = "770301001" } } },
					Orders = new ShipmentOrder { Items = Orders(1) } },
				new _552_Withdrawal { SubjectId = Pharmacy, OperationDate = now, DocumentNumber = "N6", DocumentDate = Day,
					WithdrawalType = WithdrawalType.WriteoffHumanitarianAssistance, Country = "RU", Orders = new WithdrawalOrderDetail { Items = items } },
				new _701_Accept { SubjectId = Pharmacy, CounterPartyId = Supplier, OperationDate = now, Orders = new OrderDetails { Items = items } },
				new _702_Posting { SubjectId = Pharmacy, ReceiveType = ReceiveType.ReSort, ShipperInfo = new ShipperInfo { Inn = "7702000002", Kpp = "770201001" },
					OperationDate = now, DocumentNumber = "N7", DocumentDate = Day, ContractType = ContractType.Sale, FundsType = FundsType.Own,
					Orders = new ReceiveOrder { Items = Orders(1, 2) } },
				new _912_SsccUnpack { SubjectId = Pharmacy, OperationDate = now, Ssccs = new[] { "046012345678901234", "046012345678905678" } },
			};

			// The wire format must not follow the machine's culture.
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
			try {
				foreach (var body in bodies) {
					var xml = new Document(body).ToString();
					// As HsClient.GetDocument reads a downloaded document.
					var read = (Document)new XmlSerializer(typeof(Document)).Deserialize(new StringReader(xml));

					Assert.IsType(body.GetType(), read.Body);
					Assert.Equal(body.DocumentType, read.Body.DocumentType);
					Assert.Equal(xml, read.ToString());
				}
			}
			finally {
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public async Task Sent_writeoff_is_accepted_and_its_receipt_processes_the_document()
		{
			server.AddSgtin(Code(1), Gtin, Pharmacy);
			var action = new SgtinAction(Code(1)) { TypeDoc = InventoryDocType.Writeoff };
			action.Confirm();

			var (document, result) = await Send(new _552_Withdrawal { SubjectId = Pharmacy, OperationDate = SystemTime2.Now(),
				DocumentNumber = "1", DocumentDate = Day, Orders = new WithdrawalOrderDetail { Items = new[] { new SgtinValue { Value = Code(1) } } } }, action);

			Assert.Equal(OperationResult.Accepted, result.OperationResult);
			Assert.Equal(DocumentProcesses.Accepted, document.Processed);
			Assert.Equal(SgtinActionStatus.Processed, action.Status);
			Assert.Equal(document.Id, action.ConfirmId);
			Assert.Equal("out_of_circulation", server.Sgtins[Code(1)].Status);
		}

		[Fact]
		public async Task Rejected_document_shows_its_errors()
		{
			server.AddSgtin(Code(1), Gtin, Supplier);
			var action = new SgtinAction(Code(1)) { TypeDoc = InventoryDocType.Writeoff };
			action.Confirm();

			var (document, result) = await Send(new _552_Withdrawal { SubjectId = Pharmacy, OperationDate = SystemTime2.Now(),
				DocumentNumber = "2", DocumentDate = Day, Orders = new WithdrawalOrderDetail { Items = new[] { new SgtinValue { Value = Code(1) } } } }, action);

			Assert.Equal(DocumentProcesses.Rejected, document.Processed);
			Assert.Equal(SgtinActionStatus.Error, action.Status);
			Assert.Equal("in_circulation", server.Sgtins[Code(1)].Status);
			// The receipt's view (EditUploadItemChanged shows Body.CreateViewModel).
			var getInstance = IoC.GetInstance;
			IoC.GetInstance = (type, key) => null;
			try {
				var view = Assert.IsType<Client.ViewModels.HonestSign._200_Result>(result.CreateViewModel(client));
				Assert.True(view.IsShowErrors);
			}
			finally {
				IoC.GetInstance = getInstance;
			}
			var error = Assert.Single(result.Errors);
			Assert.Equal($"Ошибка 2: {Code(1)} - Код принадлежит другому месту деятельности", error.ToString());
		}

		// UploadMarkingBase.UploadDoc then ProcessTicket: the document sent, stored as sent, its receipt applied.
		private async Task<(MarkingDocument, _200_Result)> Send(BaseDocument body, SgtinAction action)
		{
			var sent = await client.UploadDoc(new Document(body));
			action.Sended(sent.DocumentId);
			var document = new MarkingDocument { Id = sent.DocumentId, DocumentType = body.DocumentType, Processed = DocumentProcesses.Sent };
			var ticket = await client.GetDocument<Document>(sent.DocumentId, true);
			var result = Assert.IsType<_200_Result>(ticket.Body);
			document.UpdateByProcessingTicket(result);
			if (result.OperationResult == OperationResult.Rejected)
				action.Status = SgtinActionStatus.Error;
			else
				action.Confirm(sent.DocumentId);
			return (document, result);
		}

		[Fact]
		public async Task Incoming_601_is_accepted_for_its_waybill()
		{
			server.AddSgtin(Code(1), Gtin, Supplier);
			server.AddSgtin(Code(2), Gtin, Supplier);
			var notice = new Document(new _601_MoveOrderNotification { SubjectId = Supplier, ReceiverId = Pharmacy, OperationDate = SystemTime2.Now(),
				DocumentNumber = "П-17", DocumentDate = Day, TurnoverType = TurnoverType.Sale, FundsType = FundsType.Own, ContractType = ContractType.Sale,
				Orders = new ShipmentOrder { Items = Orders(1, 2) } });
			server.AddIncoming(Pharmacy, notice.ToString());
			var waybill = new Waybill { Id = Guid.NewGuid(), ProviderDocumentId = "П-17", DocumentDate = Day, Address = new Address { HonestSignId = Pharmacy } };
			var line = new WaybillLine { Id = Guid.NewGuid(), Waybill = waybill, Gtin = Gtin, ShipperId = Supplier, Quantity = 2 };
			waybill.Lines.Add(line);

			// UploadMarkingIncome: the notice downloaded, stored with its codes and matched to the waybill.
			var filter = new DocumentFilter { StartDate = $"{SystemTime2.Today():yyyy-MM-dd} 00:00:00", EndDate = $"{SystemTime2.Today():yyyy-MM-dd} 23:59:59" };
			var income = Assert.Single(await client.GetDocuments<IncomeDocument>(100, filter));
			Assert.Equal(Client.Models.HonestSign.Xml.DocumentType._601_MoveOrderNotification, income.DocType);
			var body = Assert.IsType<_601_MoveOrderNotification>((await client.GetDocument<Document>(income.Id)).Body);
			Assert.Equal(waybill.ProviderDocumentId, body.DocumentNumber);
			Assert.Equal(waybill.DocumentDate, body.DocumentDate);
			var doc = new MarkingDocument(income.Id) { DocumentType = income.DocType };
			body.Orders.Items.Each(x => doc.Sgtins.Add(new MarkingDocumentSgtin(doc, x.SgtinId)));
			var actions = doc.Sgtins.Select(x => new SgtinAction(x.Sgtin, waybill.Lines.First(l => l.Gtin == x.Gtin), isForwardWaybill: true)).ToArray();
			doc.SetDocument(waybill);
			waybill.HsDocumentId = doc.Id;

			// Scanned, then WaybillUpload sends the forward codes as a 701 and ProcessTicket applies the receipt.
			actions.Each(x => x.Confirm());
			var accept = new _701_Accept { SubjectId = Pharmacy, CounterPartyId = line.ShipperId, OperationDate = SystemTime2.Now(),
				Orders = new OrderDetails { Items = actions.Select(x => (SsccOrSgtin)new SgtinValue { Value = x.Sgtin }).ToArray() } };
			var sent = await client.UploadDoc(new Document(accept));
			actions.Each(x => x.Sended(sent.DocumentId));
			var result = Assert.IsType<_200_Result>((await client.GetDocument<Document>(sent.DocumentId, true)).Body);
			actions.Each(x => x.Confirm(sent.DocumentId));

			Assert.Same(waybill, doc.Waybill);
			Assert.Equal(OperationResult.Accepted, result.OperationResult);
			Assert.All(actions, x => Assert.Equal(SgtinActionStatus.Processed, x.Status));
			Assert.All(new[] { Code(1), Code(2) }, x => Assert.Equal(Pharmacy, server.Sgtins[x].Owner));
		}

		[Fact]
		public void Sgtin_states_change_on_sale_and_writeoff()
		{
			var stock = new Stock { Id = Guid.NewGuid(), KatMark = 1, Gtin = Gtin, Quantity = 2 };
			var sold = new Sgtin(Code(1), stock);
			Assert.Throws<EndUserException>(() => new Sgtin("04607000000019SERIAL0000001", stock));

			sold.Sold(stock);

			Assert.Equal(SgtinState.Sold, sold.State);
			Assert.Null(sold.StockId);
			Assert.Throws<EndUserException>(() => sold.Sold(stock));

			var writeoff = new WriteoffDoc(new Address { HonestSignId = Pharmacy }, new Client.Models.App(), new Login()) { Id = Guid.NewGuid() };
			var action = new SgtinAction(Code(2), new WriteoffLine(writeoff, stock, 1, out _, out _));
			action.Confirm();
			Assert.Equal(SgtinActionStatus.Ready, action.Status);
			var request = Guid.NewGuid();
			action.Sended(request);
			Assert.True(action.IsSendToMarking);
			Assert.Throws<EndUserException>(() => action.Unconfirm());
			action.Confirm(request);
			Assert.Equal(SgtinActionStatus.Processed, action.Status);
		}
	}

	// A self-signed RSA certificate with its private key in CurrentUser\My, valid since yesterday (DigitalSignature.
	// Validate refuses one that starts today). Under Mono X509Store.Add keeps no private key: certmgr imports it from a
	// legacy (3DES/SHA1) PFX.
	public static class TestCertificate
	{
		public const string Name = "DrateMex marking test";
		private static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(Create);

		public static X509Certificate2 Get() => certificate.Value;

		private static X509Certificate2 Find()
		{
			var store = new X509Store(StoreName.My);
			store.Open(OpenFlags.ReadOnly);
			try {
				return store.Certificates.OfType<X509Certificate2>().FirstOrDefault(x => x.GetNameInfo(X509NameType.SimpleName, false) == Name
					&& x.HasPrivateKey && x.NotBefore.Date < DateTime.Today && x.NotAfter > DateTime.Today.AddDays(2));
			}
			finally {
				store.Close();
			}
		}

		private static X509Certificate2 Create()
		{
			var found = Find();
			if (found != null)
				return found;
			var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dratemex-cert-" + Guid.NewGuid().ToString("N"))).FullName;
			File.WriteAllText(Path.Combine(dir, "ca.cnf"), "[ca]\ndefault_ca=t\n[t]\ndatabase=index.txt\nnew_certs_dir=.\nrand_serial=yes\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n");
			File.WriteAllText(Path.Combine(dir, "index.txt"), "");
			var utc = DateTime.UtcNow;
			Run(dir, "openssl", $"req -new -newkey rsa:2048 -nodes -keyout k.pem -subj \"/CN={Name}\" -out r.csr");
			Run(dir, "openssl", $"ca -batch -selfsign -config ca.cnf -keyfile k.pem -in r.csr -out c.pem -notext -startdate {utc.AddDays(-2):yyMMddHHmmss}Z -enddate {utc.AddYears(1):yyMMddHHmmss}Z");
			Run(dir, "openssl", "pkcs12 -export -legacy -in c.pem -inkey k.pem -out t.pfx -passout pass:pw");
			var store = new X509Store(StoreName.My);
			store.Open(OpenFlags.ReadWrite);
			store.Add(new X509Certificate2(Path.Combine(dir, "t.pfx"), "pw"));
			store.Close();
			if (Type.GetType("Mono.Runtime") != null)
				Run(dir, "certmgr", "-importKey -c -p pw My t.pfx");
			Directory.Delete(dir, true);
			return Find() ?? throw new Exception("The test certificate did not reach CurrentUser\\My with its private key");
		}

		private static void Run(string dir, string exe, string args)
		{
			var process = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
			var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception($"{exe} {args} failed: {output}");
		}
	}
}
