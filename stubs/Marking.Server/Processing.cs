// Stand-in for the national medicine-marking system's API: taking signed documents and processing them against the
// codes the server holds. A document is accepted whole or rejected whole: any error (an unknown code or box, a code
// the sending place does not own or not in the state the document needs, a place that is not the sender's, an
// unsupported document) rejects it and changes nothing. The receipt (<result action_id="200">) lists the errors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Marking.Server
{
	public partial class MarkingServer
	{
		private const string InCirculation = "in_circulation";

		private Answer Send(MarkingToken token, JObject body)
		{
			var requestId = (string)body["request_id"];
			var known = Documents.FirstOrDefault(x => requestId != null && x.RequestId == requestId && x.SenderMember == token.Member);
			if (known != null)
				return Answer.Json(new { document_id = known.Id });
			byte[] bytes;
			XElement document;
			try {
				bytes = Convert.FromBase64String((string)body["document"] ?? "");
				document = XDocument.Parse(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')).Root;
			}
			catch (Exception e) when (e is FormatException || e is XmlException) {
				throw new HttpError(400, "document.invalid", "Документ не разобран: " + e.Message);
			}
			var signer = Verify(bytes, (string)body["sign"]);
			if (!string.Equals(signer, token.UserId, StringComparison.OrdinalIgnoreCase))
				throw new HttpError(400, "signature.invalid", "Документ подписан не тем сертификатом, которым выполнен вход");
			var doc = Describe(new MarkingServerDocument {
				RequestId = requestId, Date = Now(), SenderMember = token.Member, Xml = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')
			}, document.Elements().FirstOrDefault());
			Documents.Add(doc);
			Process(doc);
			return Answer.Json(new { document_id = doc.Id });
		}

		// Type, sender and counterparty as the document lists show them.
		private static MarkingServerDocument Describe(MarkingServerDocument doc, XElement body)
		{
			doc.Type = (int?)body?.Attribute("action_id") ?? 0;
			doc.Sender = (string)body?.Element("subject_id");
			doc.Receiver = (string)body?.Element("receiver_id") ?? (string)body?.Element("counterparty_id")
				?? (string)body?.Element("shipper_id") ?? (string)body?.Element("receiver_info")?.Element("receiver_id");
			return doc;
		}

		// The codes a document names: its sgtin elements and the contents of its sscc elements (boxes).
		private List<MarkingSgtin> Resolve(XElement body, List<MarkingError> errors)
		{
			var result = new List<MarkingSgtin>();
			foreach (var item in (body.Element("order_details") ?? body).Descendants()) {
				var value = item.Value.Trim();
				if (item.Name == "sgtin") {
					if (Sgtins.TryGetValue(value, out var code))
						result.Add(code);
					else
						errors.Add(Error(value, "1", "Код маркировки не найден в реестре"));
				}
				else if (item.Name == "sscc") {
					var box = Sgtins.Values.Where(x => x.Sscc == value).ToList();
					if (box.Count == 0)
						errors.Add(Error(value, "1", "Третичная упаковка не найдена в реестре"));
					result.AddRange(box);
				}
			}
			return result.Distinct().ToList();
		}

		private void Process(MarkingServerDocument doc)
		{
			var body = XDocument.Parse(doc.Xml).Root?.Elements().FirstOrDefault();
			var errors = doc.Errors;
			errors.Clear();
			var sender = doc.Sender;
			var receiver = doc.Receiver;
			Func<MarkingSgtin, string> check = null;
			Action<MarkingSgtin> change = null;
			Action notify = null;
			if (body == null || doc.Type == 0)
				errors.Add(Error(null, "4", "Документ без тела"));
			else if (!Owns(doc.SenderMember, sender))
				errors.Add(Error(sender, "3", "Место деятельности subject_id не принадлежит отправителю"));
			else {
				switch (doc.Type) {
					// 415 (direct order) and 417 (return of paused packs): shipped to a registered place, which accepts
					// them with a 701; the receiver gets a 601 for a 415.
					case 415:
					case 417:
						if (MemberOf(receiver) == null)
							errors.Add(Error(receiver, "3", "Получатель не зарегистрирован"));
						check = x => Owned(x, sender, doc.Type == 415 ? new[] { InCirculation } : new[] { InCirculation, "paused_circulation" });
						change = x => {
							x.Status = doc.Type == 415 ? "in_realization" : "confirm_return_paused";
							x.Receiver = receiver;
						};
						if (doc.Type == 415)
							notify = () => Notice(601, "move_order_notification", sender, receiver, body.Elements());
						break;
					// 416 (reverse order): the receiver registers packs of the shipper as received; the shipper is not
					// driven by a client here, so it accepts at once and the receiver gets its 607.
					case 416:
						check = x => Owned(x, receiver, InCirculation);
						change = x => Move(x, sender);
						notify = () => Notice(607, "accept_notification", receiver, sender, new XElement("subject_id", receiver),
							new XElement("counterparty_id", sender), new XElement("operation_date", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)),
							new XElement("confirm_paused", "false"), new XElement("order_details", Items(body)));
						break;
					// 431: between two places of the same participant.
					case 431:
						if (receiver == sender || !Owns(doc.SenderMember, receiver))
							errors.Add(Error(receiver, "3", "Место назначения не принадлежит отправителю"));
						check = x => Owned(x, sender, InCirculation);
						change = x => Move(x, receiver);
						break;
					case 441:
						check = x => Owned(x, sender, InCirculation);
						change = x => x.Status = "moved_to_unregistered";
						break;
					case 552:
						check = x => Owned(x, sender, InCirculation);
						change = x => x.Status = "out_of_circulation";
						break;
					case 391:
						check = x => Owned(x, sender, "out_of_circulation", "in_sale");
						change = x => x.Status = InCirculation;
						break;
					// 701: accepts packs shipped to the sender by the counterparty; the counterparty gets a 607.
					case 701:
						check = x => x.Receiver == sender && x.Owner == receiver ? null : "Код не ожидает приемки от этого контрагента";
						change = x => Move(x, sender);
						notify = () => Notice(607, "accept_notification", sender, receiver, body.Elements());
						break;
					// 702: posts packs of a participant with the INN of shipper_info, or packs shipped to the sender.
					case 702:
						var inn = (string)body.Element("shipper_info")?.Element("inn");
						check = x => x.Receiver == sender ? null
							: MemberOf(x.Owner)?.Inn != inn ? "ИНН владельца кода не совпадает с ИНН поставщика"
							: Owned(x, x.Owner, InCirculation);
						change = x => Move(x, sender);
						break;
					// 912: the packs of the boxes leave them.
					case 912:
						check = x => Owned(x, sender, InCirculation);
						change = x => x.Sscc = null;
						break;
					default:
						errors.Add(Error(null, "4", $"Документ {doc.Type} не поддерживается"));
						break;
				}
			}
			var codes = check == null ? new List<MarkingSgtin>() : Resolve(body, errors);
			if (check != null && codes.Count == 0 && errors.Count == 0)
				errors.Add(Error(null, "1", "В документе нет кодов маркировки"));
			foreach (var code in codes) {
				var error = check(code);
				if (error != null)
					errors.Add(Error(code.Id, "2", error));
			}
			doc.Result = errors.Count == 0 ? "Accepted" : "Rejected";
			if (errors.Count == 0) {
				codes.ForEach(change);
				notify?.Invoke();
			}
			doc.Ticket = Text(new XElement("result", new XAttribute("action_id", 200),
				new XAttribute("accept_time", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)),
				new XElement("operation", body?.Name.LocalName),
				new XElement("operation_result", doc.Result),
				new XElement("operation_id", doc.Id),
				new XElement("operation_comment", errors.Count == 0 ? "Сведения зарегистрированы" : $"Документ отклонен, ошибок: {errors.Count}"),
				errors.Select(x => new XElement("errors", new XElement("object_id", x.ObjectId), new XElement("error_code", x.Code),
					new XElement("error_desc", x.Text)))));
		}

		// Null when the place owns the pack in one of the statuses and has not shipped it; else why not.
		private static string Owned(MarkingSgtin code, string place, params string[] statuses)
		{
			if (code.Owner != place)
				return "Код принадлежит другому месту деятельности";
			if (code.Receiver != null)
				return "Код отгружен и ожидает приемки получателем";
			return statuses.Contains(code.Status) ? null : $"Операция недопустима для кода в статусе {code.Status}";
		}

		private static void Move(MarkingSgtin code, string place)
		{
			code.Owner = place;
			code.Receiver = null;
			code.Status = InCirculation;
		}

		private static IEnumerable<XElement> Items(XElement body)
		{
			return body.Element("order_details").Descendants()
				.Where(x => x.Name == "sgtin" || x.Name == "sscc")
				.Select(x => new XElement(x.Name, x.Value.Trim()));
		}

		// A notice from one place to another, listed as incoming for the receiver's participant.
		private void Notice(int type, string element, string sender, string receiver, params object[] content)
		{
			Documents.Add(new MarkingServerDocument {
				Type = type, Date = Now(), Sender = sender, Receiver = receiver, SenderSysId = MemberOf(sender)?.Id ?? Guid.Empty,
				Xml = Text(new XElement(element, new XAttribute("action_id", type), content))
			});
		}

		private static string Text(XElement body)
		{
			var xml = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("documents", new XAttribute("version", "1.38"), body));
			return xml.Declaration + Environment.NewLine + xml;
		}

		private static MarkingError Error(string objectId, string code, string text)
		{
			return new MarkingError { ObjectId = objectId, Code = code, Text = text };
		}
	}
}
