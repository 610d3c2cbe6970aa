/*
 * Tracks a marking code: which stock it is bound to through StockId, and what state it is in. The
 * static MoveBind, TryBind and TryUnbind methods take the confirmed SgtinAction rows of a document
 * line and point the matching codes at another stock, or at none. Most operations come in both
 * ISession and ISessionAsync forms. Every write goes through Save, which sets IsNew first.
 * StginExt lists the codes of a stock that are not hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using ISession = NHibernate.ISession;

namespace DrateMex.Net.Client.Models.HonestSign
{
	public class Sgtin : BaseSync2
	{
		/// <summary>
		/// Leaves Code null, so an instance built this way skips the setter check and reports
		/// IsSgtin false.
		/// </summary>
		protected Sgtin()
		{
		}

		/// <summary>
		/// Sets Code through the checking setter, so an empty or non-matching code throws before
		/// IsNew is set.
		/// </summary>
		public Sgtin(string sgtin)
		{
			Code = sgtin;
			IsNew = true;
		}

		/// <summary>
		/// A null stock is allowed and leaves the code unbound.
		/// </summary>
		public Sgtin(string sgtin, Stock stock) : this(sgtin)
		{
			if (stock != null)
				Bind(stock);
		}

		public virtual Guid Id { get; set; }

		private string _sgtin;

		/// <summary>
		/// The value is trimmed before it is checked. A whitespace-only value therefore becomes
		/// empty and throws. " X " is stored as "X" if it passes SgtinAction.IsMatchSgtinWater.
		/// </summary>
		public virtual string Code {
			get => _sgtin;
			protected set {
				var newSgtin = value?.Trim();
				if (string.IsNullOrEmpty(newSgtin))
					throw new EndUserException("Код маркировки не указан.");

				if (!SgtinAction.IsMatchSgtinWater(newSgtin))
					throw new EndUserException($"Код \"{newSgtin}\" не является кодом маркировки.");

				OnPropertyChanged(ref _sgtin, newSgtin);
			}
		}

		/// <summary>
		/// В обработке ГС1 Sscc указывается при пересоривании, в этом случае Sgtin на форме не указывается
		/// После указания Sscc все Sgtin, оприходованные на форме маркируются этим кодом
		/// </summary>
		public virtual string Sscc { get; set; }

		public virtual Guid? WaybillLineId { get; set; }

		/// <summary>
		/// A null value means the code belongs to no stock. Inside this class it changes only in
		/// Bind, Sold and the MoveBind overloads.
		/// </summary>
		public virtual Guid? StockId { get; protected set; }

		/// <summary>
		/// Строка со штрихкодом, отсканированая на документе при которой было создано это значение
		/// </summary>
		public virtual SgtinAction SgtinAction { get; set; }

		public virtual SgtinState State { get; set; }
		public virtual bool WasSold => State == SgtinState.Sold;

		[Ignore]
		public virtual bool IsSgtin => !String.IsNullOrEmpty(Code);

		/// <summary>
		/// Simply the negation of IsSgtin. It can be true only when Code is empty, which the setter
		/// forbids.
		/// </summary>
		[Ignore]
		public virtual bool IsSscc => !IsSgtin;

		public virtual bool IsNotAvailable { get; set; }

		/// <summary>
		/// Unlike the ISession overload, this one does not check line.IsMarking, does not skip
		/// hidden codes and does not create missing ones. srcStock and dstStock must not be null.
		/// </summary>
		public static async Task MoveBind(ISessionAsync sessionAsync, BaseLine line, Stock srcStock, Stock dstStock)
		{
			var sgtinActionIds = await sessionAsync.Query<SgtinAction>()
				.Where(x => x.DocLineId == line.Id && x.Confirmed)
				.Select(x => x.Sgtin).ToList();

			if (!sgtinActionIds.Any())
				return;

			var sgtins = await sessionAsync.Query<Sgtin>()
				.Where(x => sgtinActionIds.Contains(x.Code) && x.StockId == srcStock.Id).ToList();
			foreach (var sgtin in sgtins) {
				sgtin.StockId = dstStock.Id;
				await sgtin.Save(sessionAsync);
			}
		}

		/// <summary>
		/// Вызов до сброса Sent.
		/// </summary>
		public static void MoveBind(ISession session, BaseLine line, Stock srcStock, Stock dstStock)
		{
			// A null dstStock unbinds the codes found in srcStock and creates nothing.
			if (!line.IsMarking)
				return;

			var sgtinActions = session.Query<SgtinAction>()
				.Where(x => x.DocLineId == line.Id && x.Confirmed)
				.ToArray();

			if (sgtinActions.Length == 0)
				return;

			var sgtinCodes = sgtinActions.Select(x => x.Sgtin).ToArray();
			// ToDictionary throws if two visible codes with the same Code sit in srcStock.
			var prevSgtins = session.Query<Sgtin>()
				.Where(x => !x.Hidden && sgtinCodes.Contains(x.Code) && x.StockId == srcStock.Id)
				.ToDictionary(x => x.Code);

			var toSave = new List<Sgtin>();

			// Example: confirmed actions for codes A and B, where only A is in srcStock. A is
			// moved to dstStock, and B is created there through CreateSgtin. If dstStock is null,
			// B is skipped.
			foreach (var sgtinAction in sgtinActions) {
				if (prevSgtins.TryGetValue(sgtinAction.Sgtin, out var sgtin)) {
					sgtin.StockId = dstStock?.Id;
					toSave.Add(sgtin);
				}
				else if (dstStock != null) {
					sgtin = sgtinAction.CreateSgtin(session, dstStock);
					toSave.Add(sgtin);
				}
				// sgtin stays null only when neither branch ran.
				sgtin?.Save(session);
			}

			// CheckMarking receives every moved or created code before the IsStrictMarking and
			// Status changes are logged.
			dstStock?.CheckMarking(toSave);
			dstStock?.LogPropertyChanges(session, new[] { nameof(Stock.IsStrictMarking), nameof(Stock.Status) }, null);
		}

		/// <summary>
		/// A null srcStockId selects unbound codes, and a null dstStockId unbinds them. state, when
		/// given, overwrites State on each moved code. An empty array returns without querying.
		/// </summary>
		public static void MoveBind(ISession session,
			string[] sgtinCodes,
			Guid? srcStockId,
			Guid? dstStockId,
			SgtinState? state = null)
		{
			if (!sgtinCodes.Any())
				return;

			var sgtins = session.Query<Sgtin>().Where(x => sgtinCodes.Contains(x.Code) && x.StockId == srcStockId).ToArray();

			sgtins.Each(x => {
				x.StockId = dstStockId;
				if (state != null)
					x.State = state.Value;
				x.Save(session);
			});
		}

		public static async Task MoveBind(ISessionAsync sessionAsync,
			string[] sgtinCodes,
			Guid? srcStockId,
			Guid? dstStockId,
			SgtinState? state = null)
		{
			if (!sgtinCodes.Any())
				return;

			var sgtins = await sessionAsync.Query<Sgtin>()
				.Where(x => sgtinCodes.Contains(x.Code) && x.StockId == srcStockId).ToList();

			foreach (var sgtin in sgtins) {
				sgtin.StockId = dstStockId;
				if (state != null)
					sgtin.State = state.Value;
				await sgtin.Save(sessionAsync);
			}
		}

		/// <summary>
		/// Skips non-marking or unpacked lines. Otherwise it unbinds the confirmed codes from
		/// srcStock; an empty code list ends inside MoveBind.
		/// </summary>
		public static void TryUnbind(ISession session, BaseStock line, Stock srcStock)
		{
			if (!line.IsMarking || line.IsUnpacked) {
				return;
			}

			var sgtinActions = session.Query<SgtinAction>()
				.Where(x => x.DocLineId == line.Id && x.Confirmed)
				.ToArray();

			var sgtinCodes = sgtinActions.Select(x => x.Sgtin).ToArray();
			MoveBind(session, sgtinCodes, srcStock.Id, null);
		}

		public static async Task TryUnbind(ISessionAsync sessionAsync, BaseStock line, Stock srcStock)
		{
			if (!line.IsMarking || line.IsUnpacked) {
				return;
			}

			var sgtinActions = await sessionAsync.Query<SgtinAction>()
				.Where(x => x.DocLineId == line.Id && x.Confirmed)
				.ToList();

			var sgtinCodes = sgtinActions.Select(x => x.Sgtin).ToArray();
			await MoveBind(sessionAsync, sgtinCodes, srcStock.Id, null);
		}

		/// <summary>
		/// The reverse of TryUnbind: it binds the currently unbound codes to stockId, then hides
		/// their actions. The sent-to-marking check runs before anything changes, so a throw leaves
		/// every code and action untouched.
		/// </summary>
		public static void TryBind(ISession session, BaseStock line, Guid stockId)
		{
			if (!line.IsMarking || line.IsUnpacked) {
				return;
			}

			var sgtinActions = session.Query<SgtinAction>()
				.Where(x => x.DocLineId == line.Id && x.Confirmed)
				.ToArray();

			if (sgtinActions.Any(x => x.IsSendToMarking)) {
				throw new EndUserException("Распроведение невозможно, КИЗ (коды маркировки) уже были отправлены в ИС Честный знак!");
			}

			var sgtinCodes = sgtinActions.Select(x => x.Sgtin).ToArray();
			MoveBind(session, sgtinCodes, null, stockId);
			sgtinActions.Each(x => {
				x.Hide();
				x.Save(session);
			});
		}

		public static async Task TryBind(ISessionAsync sessionAsync, BaseStock line, Guid stockId)
		{
			if (!line.IsMarking || line.IsUnpacked) {
				return;
			}

			var sgtinActions = await sessionAsync.Query<SgtinAction>()
				.Where(x => x.DocLineId == line.Id && x.Confirmed)
				.ToArray();

			if (sgtinActions.Any(x => x.IsSendToMarking)) {
				throw new EndUserException("Распроведение невозможно, КИЗ (коды маркировки) уже были отправлены в ИС Честный знак!");
			}

			var sgtinCodes = sgtinActions.Select(x => x.Sgtin).ToArray();
			await MoveBind(sessionAsync, sgtinCodes, null, stockId);
			// Hides the actions through HideAll instead of per-item Hide and Save.
			await sessionAsync.HideAll(sgtinActions);
		}

		public virtual void Save(ISession session)
		{
			// IsNew is set on every save, including updates of existing rows.
			IsNew = true;
			session.SaveOrUpdate(this);
		}

		public virtual Task Save(ISessionAsync sessionAsync)
		{
			IsNew = true;
			return sessionAsync.Save(this);
		}

		/// <summary>
		/// Returns for a null line, a line with no stock or a non-marking line. Otherwise it hides
		/// the stock's visible codes.
		/// </summary>
		public static async Task DeleteLine(ISessionAsync sessionAsync, WaybillLine line)
		{
			if (line?.Stock == null || !line.IsMarking)
				return;

			var sgtins = await line.Stock.GetSgtins(sessionAsync);

			await sessionAsync.HideAll(sgtins);
		}

		/// <summary>
		/// Throws for a non-marking stock. Validation is skipped when validate is false or the
		/// stock's KatMark is Water. State is reset to None whatever it was.
		/// </summary>
		public virtual void Bind(Stock stock, bool validate = true)
		{
			if (!stock.IsMarking)
				throw new Exception("Не возможно создать КИЗ для немаркированного остатка");

			// Code must hold at least 14 characters, or Substring throws. A code starting with
			// "01234567890123" yields GTIN "01234567890123".
			var gtin = Code.Substring(0, 14);
			if (validate && gtin != stock.Gtin && stock.KatMark != (int)KatMarking.Water)
				throw new EndUserException($"КИЗ (код маркировки) '{Code}' не соответствует коду Gtin '{stock.Gtin}' товарного остатка");

			if (stock.WaybillId != default(Guid)) {
				// Copies stock.WaybillId, only when it is not an empty Guid.
				WaybillLineId = stock.WaybillId;
			}

			State = SgtinState.None;
			StockId = stock.Id;
			IsNew = true;
		}

		/// <summary>
		/// Requires a marking stock that the code is bound to. It then marks the code Sold and
		/// unbinds it.
		/// </summary>
		public virtual void Sold(Stock stock)
		{
			if (!stock.IsMarking) {
				throw new Exception("Не возможно отвязать КИЗ для немаркированного остатка");
			}

			if (StockId != stock.Id) {
				throw new EndUserException($"КИЗ (код маркировки) '{Code}' не принадлежит товарному остатку с Id '{stock.Id}'");
			}

			State = SgtinState.Sold;
			StockId = null;
			IsNew = true;
		}

		public override string ToString()
		{
			return Code;
		}
	}

	public static class StginExt
	{
		/// <summary>
		/// Returns only visible codes bound to the stock.
		/// </summary>
		public static List<Sgtin> GetSgtins(this Stock stock, ISession session)
		{
			return session.Query<Sgtin>().Where(x => x.StockId == stock.Id && !x.Hidden).ToList();
		}

		public static Task<List<Sgtin>> GetSgtins(this Stock stock, ISessionAsync sessionAsync)
		{
			return sessionAsync.Query<Sgtin>()
				.Where(x => x.StockId == stock.Id && !x.Hidden)
				.ToList();
		}
	}
}
