/*
 * Gives stock documents their per-type sequence numbers, writes them through NHibernate and loads
 * or dispatches them by InventoryDocType. Each Create overload reads the single NumberGenerator
 * row, creating it if absent. UpdateGenerator then bumps the counter for the concrete document
 * type and stamps number, author and time. The overloads then save the generator, the document
 * and, except for checks, a ClientDocumentLog entry. The static helpers load documents with their
 * address and lines eagerly. They also route posting and deletion to the concrete subclass, whose
 * methods take different arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Log;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Subclasses supply the display name, address, type code, posting flag and lines. Number and
	/// NumberDoc are filled only by Create through UpdateGenerator.
	/// </summary>
	public abstract class BaseDoc : BaseSync2, IStockDocument, IHasIdentity, INotifySyncIds, Print.ICanBePosted
	{
		public abstract string DisplayName { get; }

		public abstract Address Address { get; set; }

		public abstract InventoryDocType GetDocType();

		[Style(Description = "Непроведенный документ")]
		public abstract bool IsNotPosted { get; }

		public abstract IList<BaseLine> GetLines();

		public virtual Guid Id { get; set; }

		/// <summary>
		/// The setter is protected, and in this class it is set only from the type's counter in
		/// NumberGenerator.
		/// </summary>
		public virtual uint Number { get; protected set; }

		public virtual uint? UserId { get; protected set; }

		public virtual uint? LoginId { get; protected set; }

		public virtual string NumberDoc { get; set; }

		/// <summary>
		/// Getter-only and never assigned here, so it stays null unless a subclass overrides it.
		/// </summary>
		public virtual string FromIn { get; }
		public virtual string OutTo { get; }

		public virtual DateTime Date { get; set; }

		public virtual DateTime AccountingDate { get; set; }

		public virtual Guid? HsDocumentId { get; set; }

		public virtual string UserCreate { get; set; }

		protected BaseDoc()
		{
		}

		/// <summary>
		/// Date starts as today's date without time, but Create later replaces it with the current
		/// moment. UserId and LoginId are taken from the app and login given here.
		/// </summary>
		protected BaseDoc(App app, Login login)
		{
			Date = SystemTime2.Today();
			AccountingDate = SystemTime2.Today();
			UserId = app.Id;
			LoginId = login.Id;
		}

		/// <summary>
		/// An empty Id marks a new document, which is inserted; otherwise the existing row is
		/// updated. When saveObject is false, the caller must persist the document itself.
		/// </summary>
		public virtual void Create(IStatelessSession session, App app, Login login, bool saveObject = true)
		{
			// The generator is one shared row for all document types, so the first row found is
			// used. It is inserted on first use.
			var generator = session.Query<NumberGenerator>().FirstOrDefault();
			if (generator == null)
			{
				generator = new NumberGenerator(session, app);
				session.Insert(generator);
			}

			UpdateGenerator(generator, app, login);
			// The update is issued even for a freshly inserted generator so that the incremented
			// counter is stored. For example, a stored WriteOffNumber of 41 gives this write-off
			// Number 42, and 42 is written back.
			session.Update(generator);

			if (saveObject) {
				if (Id == Guid.Empty) {
					session.Insert(this);
				}
				else {
					session.Update(this);
				}
			}
			// Check documents get no creation log entry. Every other type gets one after the
			// document write.
			if (!(this is Check)) {
				session.Insert(new ClientDocumentLog(this, DocumentLogAction.Create));
			}
		}

		/// <summary>
		/// Validation runs before any number is drawn, so a throwing validator leaves the generator
		/// untouched.
		/// </summary>
		public virtual void Create(ISession session, App app, Login login)
		{
			var validate = this as IDataErrorInfo2;
			if (validate != null)
				validate.Validate();
			// The stateless session reuses the ordinary session's connection. Generator and log
			// writes go through it, while the document itself is left unsaved (saveObject false).
			using (var stateless = session.SessionFactory.OpenStatelessSession(session.Connection)) {
				Create(stateless, app, login, false);
			}
			// The document is saved through the ordinary session, so that session tracks it
			// afterwards. In this path the log entry is inserted before the document is saved.
			if (Id == Guid.Empty)
				session.Save(this);
			else
				session.Update(this);
		}

		/// <summary>
		/// The first matching type test wins, so a class deriving from a listed type takes the
		/// earlier counter. A type not listed keeps its current Number, but NumberDoc, login, user
		/// and date are still restamped.
		/// </summary>
		private void UpdateGenerator(NumberGenerator generator, App app, Login login)
		{
			if (this is WriteoffDoc)
				Number = ++generator.WriteOffNumber;
			else if (this is Check)
				Number = ++generator.CheckNumber;
			else if (this is DisplacementDoc)
				Number = ++generator.DisplacementNumber;
			else if (this is InventoryDoc)
				Number = ++generator.InventoryNumber;
			else if (this is ReassessmentDoc)
				Number = ++generator.ReassessmentNumber;
			else if (this is ReturnDoc)
				Number = ++generator.ReturnNumber;
			else if (this is UnpackingDoc)
				Number = ++generator.UnpackingNumber;
			else if (this is Inventory2Doc)
				Number = ++generator.Inventory2Number;
			else if (this is ShippingDoc)
				Number = ++generator.ShippingNumber;
			else if (this is QuarantineDoc)
				Number = ++generator.QuarantineNumber;
			// "d8" zero-pads to at least eight digits without truncating. App id 7 with Number 42
			// gives "7-00000042", and Number 123456789 gives "7-123456789".
			NumberDoc = app.Id + "-" + Number.ToString("d8");
			LoginId = login.Id;
			UserId = app.Id;
			UserCreate = login.Name;
			// Creation time overrides the date set in the constructor. AccountingDate keeps the
			// constructor's value.
			Date = SystemTime2.Now();
		}

		/// <summary>
		/// The async path validates, numbers and saves in one flow. A new generator is first filled
		/// by Refresh from the app before its initial save, then saved again after the increment.
		/// </summary>
		public virtual async Task Create(ISessionAsync sessionAsync, App app, Login login)
		{
			var validate = this as IDataErrorInfo2;
			validate?.Validate();

			var generator = await sessionAsync.Query<NumberGenerator>().FirstOrDefault();
			if (generator == null) {
				generator = new NumberGenerator();
				await generator.Refresh(sessionAsync, app);
				await sessionAsync.Save(generator);
			}

			UpdateGenerator(generator, app, login);

			await sessionAsync.Save(generator);
			// The generator is saved before the document, and the log entry last. Checks are again
			// excluded from logging.
			await sessionAsync.Save(this);
			if (!(this is Check))
				await sessionAsync.Save(new ClientDocumentLog(this, DocumentLogAction.Create));
		}

		/// <summary>
		/// An unsaved document (empty Id) falls back to Equals. Otherwise item1 must be a BaseDoc,
		/// since the cast throws for any other type, and the two Ids are compared.
		/// </summary>
		public virtual bool IdEquals(object item1)
		{
			if (Id == Guid.Empty)
				return Equals(item1);
			return Id == ((BaseDoc)item1).Id;
		}

		/// <summary>
		/// Hiding a document twice raises an EndUserException whose message is shown to the user.
		/// The first call delegates to Hide.
		/// </summary>
		protected void SafeHide()
		{
			if (Hidden)
				throw new EndUserException("Документ уже распроведен.");
			Hide();
		}

		public override string ToString()
		{
			// NumberDoc followed by Date in the current culture's short date pattern; the joining
			// word comes from the format literal.
			return String.Format("{0} от {1:d}", NumberDoc, Date);
		}

		/// <summary>
		/// Each case fetches the address and the lines with their stock (SrcStock for displacement,
		/// reassessment, unpacking and quarantine). Hidden documents are excluded, and a missing id
		/// returns null. The rows are listed before FirstOrDefault, because collection fetches
		/// return one joined row per line. A row limit applied in SQL would cut the lines.
		/// </summary>
		public static BaseDoc GetDocument(IStatelessSession session, InventoryDocType docType, Guid id)
		{
			switch (docType) {
				case InventoryDocType.Waybill:
					// Posting reads the supplier and the lines' catalogues, which a stateless session cannot load later.
					return session.Query<Waybill>()
						.Fetch(x => x.Address)
						.Fetch(x => x.Supplier)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Catalog)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Displacement:
					// Displacements also fetch the destination address.
					return session.Query<DisplacementDoc>()
						.Fetch(x => x.Address)
						.Fetch(x => x.DstAddress)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.WriteOff:
					return session.Query<WriteoffDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Return:
					return session.Query<ReturnDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Shipping:
					return session.Query<ShippingDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Inventory:
					return session.Query<InventoryDoc>()
					   .Fetch(x => x.Address)
					   .FetchMany(x => x.Lines)
					   .ThenFetch(x => x.Stock)
					   .Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Inventory2:
					return session.Query<Inventory2Doc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Reassessment:
					return session.Query<ReassessmentDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Unpacking:
					return session.Query<UnpackingDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Quarantine:
					return session.Query<QuarantineDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				case InventoryDocType.Checkout:
					// InventoryDocType.Checkout is served by the Check entity.
					return session.Query<Check>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList().FirstOrDefault();
				default:
					// An unhandled type returns null, just as a missing or hidden document does.
					return null;
			}
		}

		/// <summary>
		/// Same fetch plan as the stateless overload. The awaited list is reduced to its first
		/// element in memory for the same joined-row reason.
		/// </summary>
		public static async Task<BaseDoc> GetDocument(ISessionAsync sessionAsync, InventoryDocType docType, Guid id)
		{
			switch (docType) {
				case InventoryDocType.Waybill:
					return (await sessionAsync.Query<Waybill>()
						.Fetch(x => x.Address)
						.Fetch(x => x.Supplier)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Catalog)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.Displacement:
					return (await sessionAsync.Query<DisplacementDoc>()
						.Fetch(x => x.Address)
						.Fetch(x => x.DstAddress)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.WriteOff:
					return (await sessionAsync.Query<WriteoffDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.Return:
					return (await sessionAsync.Query<ReturnDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.Shipping:
					return (await sessionAsync.Query<ShippingDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList())
						.FirstOrDefault();
				case InventoryDocType.Inventory:
					return (await sessionAsync.Query<InventoryDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.Inventory2:
					return (await sessionAsync.Query<Inventory2Doc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList())
						.FirstOrDefault();
				case InventoryDocType.Reassessment:
					return (await sessionAsync.Query<ReassessmentDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.Unpacking:
					return (await sessionAsync.Query<UnpackingDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.Quarantine:
					return (await sessionAsync.Query<QuarantineDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				case InventoryDocType.Checkout:
					return (await sessionAsync.Query<Check>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => x.Id == id && !x.Hidden).ToList()).FirstOrDefault();
				default:
					return null;
			}
		}

		/// <summary>
		/// Batch form keyed by a list of ids, which is tested with Contains in the query. Ids that
		/// are missing or hidden are simply absent from the result. Unlike GetDocument, waybills
		/// here fetch neither Supplier nor Catalog.
		/// </summary>
		public static List<BaseDoc> GetDocuments(IStatelessSession session, InventoryDocType docType, List<Guid> ids)
		{
			switch (docType) {
				case InventoryDocType.Waybill:
					return session.Query<Waybill>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Displacement:
					return session.Query<DisplacementDoc>()
						.Fetch(x => x.Address)
						.Fetch(x => x.DstAddress)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.WriteOff:
					return session.Query<WriteoffDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Return:
					return session.Query<ReturnDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Shipping:
					return session.Query<ShippingDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Inventory:
					return session.Query<InventoryDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Inventory2:
					return session.Query<Inventory2Doc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Reassessment:
					return session.Query<ReassessmentDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Unpacking:
					return session.Query<UnpackingDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Quarantine:
					return session.Query<QuarantineDoc>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.SrcStock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				case InventoryDocType.Checkout:
					return session.Query<Check>()
						.Fetch(x => x.Address)
						.FetchMany(x => x.Lines)
						.ThenFetch(x => x.Stock)
						.Where(x => ids.Contains(x.Id) && !x.Hidden).Cast<BaseDoc>().ToList();
				default:
					// Unknown types yield an empty list rather than null.
					return new List<BaseDoc>();
			}
		}

		/// <summary>
		/// Collects still-open documents of the login's active app dated before a cutoff. It covers
		/// write-offs, shipments, returns, reassessments, quarantines and new displacements,
		/// appended in that order. Returns use the separate returnDate cutoff. Waybills, checks,
		/// inventories and unpackings are never included.
		/// </summary>
		public static async Task<List<BaseDoc>> GetOldDocuments(ISessionAsync sessionAsync, Login login, DateTime date, DateTime returnDate)
		{
			var documents = new List<BaseDoc>();

			var writeoffs = await sessionAsync.Query<WriteoffDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.Stock)
				.Where(x => x.Status == DocStatus.Opened
					&& x.UserId == login.ActiveApp.Id
					&& x.Date < date)
				.ToList();
			documents.AddRange(writeoffs);

			// Shipments also fetch the ShipTo address.
			var shippings = await sessionAsync.Query<ShippingDoc>()
				.Fetch(x => x.Address)
				.Fetch(x => x.ShipTo)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.Stock)
				.Where(x => x.Status == DocStatus.Opened
					&& x.UserId == login.ActiveApp.Id
					&& x.Date < date)
				.ToList();
			documents.AddRange(shippings);

			var returns = await sessionAsync.Query<ReturnDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.Stock)
				.Where(x => x.Status == DocStatus.Opened
					&& x.UserId == login.ActiveApp.Id
					&& x.Date < returnDate)
				.ToList();
			documents.AddRange(returns);

			var reassessment = await sessionAsync.Query<ReassessmentDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.SrcStock)
				.Where(x => x.Status == DocStatus.Opened
					&& x.UserId == login.ActiveApp.Id
					&& x.Date < date)
				.ToList();
			documents.AddRange(reassessment);

			var quarantine = await sessionAsync.Query<QuarantineDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.SrcStock)
				.Where(x => x.Status == DocStatus.Opened
					&& x.UserId == login.ActiveApp.Id
					&& x.Date < date)
				.ToList();
			documents.AddRange(quarantine);

			// Displacements count as open while their status is New. Both source and destination
			// stock are fetched for each line, but the destination address is not.
			var displacements = await sessionAsync.Query<DisplacementDoc>()
				.Fetch(x => x.Address)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.SrcStock)
				.FetchMany(x => x.Lines)
				.ThenFetch(x => x.DstStock)
				.Where(x => x.Status == DisplacementDocStatus.New
					&& x.UserId == login.ActiveApp.Id
					&& x.Date < date)
				.ToList();
			documents.AddRange(displacements);

			return documents;
		}

		/// <summary>
		/// Each subclass's Delete takes different arguments, so the document is cast by its
		/// reported type. Waybills get settings, Inventory2 gets the active app or null when login
		/// is null, and the rest get config. Inventory and Checkout documents match no case and are
		/// left as they are.
		/// </summary>
		public static async Task DeleteDocument(BaseDoc doc, ISessionAsync sessionAsync, Config.Config config,
			Login login, Settings settings)
		{
			switch (doc.GetDocType()) {
				case InventoryDocType.Waybill:
					await ((Waybill)doc).Delete(sessionAsync, settings);
					break;
				case InventoryDocType.Displacement:
					await ((DisplacementDoc)doc).Delete(config, sessionAsync);
					break;
				case InventoryDocType.WriteOff:
					await ((WriteoffDoc)doc).Delete(config, sessionAsync);
					break;
				case InventoryDocType.Return:
					await ((ReturnDoc)doc).Delete(config, sessionAsync);
					break;
				case InventoryDocType.Shipping:
					await ((ShippingDoc)doc).Delete(config, sessionAsync);
					break;
				case InventoryDocType.Inventory2:
					await ((Inventory2Doc)doc).Delete(sessionAsync, login?.ActiveApp);
					break;
				case InventoryDocType.Reassessment:
					await ((ReassessmentDoc)doc).Delete(config, sessionAsync);
					break;
				case InventoryDocType.Unpacking:
					await ((UnpackingDoc)doc).Delete(config, sessionAsync);
					break;
				case InventoryDocType.Quarantine:
					await ((QuarantineDoc)doc).Delete(config, sessionAsync);
					break;
			}
		}

		/// <summary>
		/// Each subclass's Post takes different arguments. Displacements are posted through a
		/// static method taking a one-element array, the config, login and GraphQL client, without
		/// the session. Returns are posted with the current local time. Inventory and Checkout
		/// documents match no case, so nothing is posted.
		/// </summary>
		public static async Task PostDocument(BaseDoc doc, ISessionAsync sessionAsync, Config.Config config,
			GQLClient gqlClient, Login login)
		{
			switch (doc.GetDocType()) {
				case InventoryDocType.Waybill:
					await ((Waybill)doc).Post(sessionAsync);
					break;
				case InventoryDocType.Displacement:
					await DisplacementDoc.Post(new[] { (DisplacementDoc)doc },
						config, login, gqlClient);
					break;
				case InventoryDocType.WriteOff:
					await ((WriteoffDoc)doc).Post(sessionAsync, login);
					break;
				case InventoryDocType.Return:
					await ((ReturnDoc)doc).Post(sessionAsync, DateTime.Now);
					break;
				case InventoryDocType.Shipping:
					await ((ShippingDoc)doc).Post(sessionAsync, login);
					break;
				case InventoryDocType.Inventory2:
					await ((Inventory2Doc)doc).Post(sessionAsync, login);
					break;
				case InventoryDocType.Reassessment:
					await ((ReassessmentDoc)doc).Post(sessionAsync);
					break;
				case InventoryDocType.Unpacking:
					await ((UnpackingDoc)doc).Post(sessionAsync);
					break;
				case InventoryDocType.Quarantine:
					await ((QuarantineDoc)doc).Post(sessionAsync);
					break;
			}
		}

	}
}
