using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Common.NHibernate;
using Common.Tools;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A lot of goods at an address. Free goods are Quantity, goods held by open documents are
	/// ReservedQuantity; every change the server must replay is written as a StockLog.
	/// </summary>
	public partial class Stock : BaseStock
	{
		// VAT rates a stock may carry.
		public static int[] ValidTaxes = { 0, 10, 20 };

		protected Guid _tmpId = Guid.NewGuid();
		// Values a property had before CheckMarking changed it, for LogPropertyChanges.
		private Dictionary<string, object> _origins = new Dictionary<string, object>();
		private decimal _quantity;

		public Stock()
		{
		}

		/// <summary>
		/// A lot made from another one with its own status, quantity and prices, e.g. the
		/// in-transit copy of an unpacking source the upload needs.
		/// </summary>
		public Stock(Stock source, StockStatus status, int quantity, decimal? retailCost, decimal? retailMarkup)
		{
			Copy(source, this);
			Id = Guid.Empty;
			Status = status;
			Quantity = quantity;
			ReservedQuantity = 0;
			RetailCost = retailCost;
			RetailMarkup = retailMarkup;
			IsNew = true;
		}

		/// <summary>
		/// A lot rebuilt from a displacement line whose source lot is not stored here, so the
		/// marking upload can group the line's codes: goods from the line, GTIN from the code,
		/// the address the goods left.
		/// </summary>
		public Stock(DisplacementDoc doc, DisplacementLine line, SgtinAction action)
		{
			Copy(line, this);
			Address = doc.Address;
			Gtin = action.Gtin;
			KatMark = (int)KatMarking.Medikament;
		}

		[Ignore]
		public virtual Guid TmpId => Id == Guid.Empty ? _tmpId : Id;
		public virtual Guid? Id2 { get; set; }
		public virtual Guid? NewId { get; set; }

		public override decimal Quantity
		{
			get => _quantity;
			set => OnPropertyChanged(ref _quantity, value);
		}

		[SnakeCase]
		public virtual decimal ReservedQuantity { get; set; }
		public virtual decimal SupplyQuantity { get; set; }
		public virtual decimal InitQuantity { get; set; }
		[SnakeCase]
		public virtual decimal WaitConfirmSgtinQuantity { get; set; }
		public virtual StockStatus Status { get; set; }
		public virtual RejectStatus RejectStatus { get; set; }
		public virtual uint? RejectId { get; set; }
		public virtual Address Address { get; set; }
		public virtual string AddressName { get; set; }
		public virtual Stock UnpackingSource { get; set; }
		public virtual bool Unpacked { get; set; }
		// Column "returned", as the stock search reads it.
		public virtual bool ReturnedToSupplier { get; set; }
		public virtual int Multiplicity { get; set; } = 1;

		public virtual Guid? WaybillId { get; set; }
		public virtual Guid WaybillLineId { get; set; }
		public virtual uint? LegacyWaybillId { get; set; }
		public virtual string WaybillNumber { get; set; }
		public virtual DateTime DocumentDate { get; set; }
		public virtual uint? SupplierId { get; set; }
		public virtual string SupplierFullName { get; set; }
		[SnakeCase]
		public virtual string ShipperId { get; set; }
		[SnakeCase]
		public virtual Guid? CompanyId { get; set; }
		public virtual Guid? HaltId { get; set; }
		public virtual ulong? PromotionId { get; set; }

		public virtual Guid ProductGuidId { get; set; }
		public virtual Guid CatalogGuidId { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual string ProducerName { get; set; }
		public virtual string Barcode { get; set; }
		public virtual string Unit { get; set; }
		public virtual string Country { get; set; }
		public virtual string CountryCode { get; set; }
		public virtual string SerialNumber { get; set; }
		public virtual string Period { get; set; }
		public virtual DateTime? Exp { get; set; }
		[SnakeCase]
		public virtual DateTime? DateOfManufacture { get; set; }
		public virtual string Certificates { get; set; }
		public virtual string RegionCert { get; set; }
		public virtual string Category { get; set; }
		public virtual string BillOfEntryNumber { get; set; }
		// A lot under batch control (column control_batch, read by the stock search and the unsold goods report).
		[SnakeCase]
		public virtual bool ControlBatch { get; set; }
		public virtual bool VitallyImportant { get; set; }
		public virtual bool IsOverdue { get; set; }
		[SnakeCase]
		public virtual DateTime? InventoryDate { get; set; }
		public virtual string StorageShelf { get; set; }
		public virtual string ShopWindow { get; set; }

		public virtual string Gtin { get; set; }
		// 0 unmarked, 1 one code per unit, 2 volume-sort accounting (KatMarking).
		[SnakeCase]
		public virtual int KatMark { get; set; }
		[SnakeCase]
		public virtual bool IsStrictMarking { get; set; }

		public virtual decimal? ProducerCost { get; set; }
		public virtual decimal? RegistryCost { get; set; }
		public virtual decimal? SupplierCost { get; set; }
		public virtual decimal? SupplierCostWithoutNds { get; set; }
		public virtual decimal? SupplierPriceMarkup { get; set; }
		public virtual decimal? RetailCost { get; set; }
		public virtual decimal? RetailMarkup { get; set; }
		public virtual int? Nds { get; set; }
		public virtual decimal? NdsAmount { get; set; }

		public virtual string InternetOrderId { get; set; }
		public virtual string InternetOrderPhone { get; set; }
		public virtual DateTime? InternetOrderDate { get; set; }
		public virtual decimal? InternetOrderSum { get; set; }

		/// <summary>
		/// A lot is marked once its goods carry codes: a marking category and a known GTIN.
		/// </summary>
		[Ignore]
		public override bool IsMarking => KatMark != 0 && !String.IsNullOrEmpty(Gtin);
		[Ignore]
		public override bool IsUnpacked => Unpacked;

		[Ignore]
		public virtual WaybillSettings WaybillSettings { get; set; }
		[Ignore]
		public virtual bool Selected { get; set; }
		[Ignore]
		public virtual string SgtinBarcodeScanned { get; set; }
		[Ignore]
		public virtual int TempWaitConfirmSgtinQuantity { get; set; }
		[Ignore]
		public virtual decimal CountSgtinIsNotAvailable { get; set; }
		[Ignore]
		public virtual decimal ScanQuantity { get; set; }
		[Ignore]
		public virtual bool IsMarketingPromotions { get; set; }
		[Ignore]
		public virtual bool IsUstm { get; set; }
		[Ignore]
		public virtual bool IsBnOm { get; set; }
		[Ignore]
		public virtual string PromotionName { get; set; }
		[Ignore]
		public virtual string ProductGroup { get; set; }
		[Ignore]
		public virtual int? Priority { get; set; }
		[Ignore]
		public virtual string Bonuses { get; set; }
		[Ignore]
		public virtual char AlphabetIndex => String.IsNullOrEmpty(Product) ? ' ' : Char.ToUpper(Product[0]);
		[Ignore]
		public virtual string DisplayedQuantity => Multiplicity > 1 ? $"{Quantity:0.###}/{Multiplicity}" : Quantity.ToString("0.###");

		public override bool GetIsStrictMarking() => IsMarking && IsStrictMarking;

		public virtual bool IsValidSgtin(string sgtin)
		{
			// Volume-sort goods accept a code of any GTIN, the others only their own.
			if (KatMark == (int)KatMarking.Water)
				return true;
			return sgtin?.Length >= 14 && sgtin.Substring(0, 14) == Gtin;
		}

		/// <summary>
		/// As Copy, but the Id and the named properties of dst keep their values (LocalSettings.SafeSave).
		/// </summary>
		public static void Copy(object src, object dst, params string[] keep)
		{
			var kept = keep.Concat(new[] { nameof(Id) })
				.Select(x => dst.GetType().GetProperty(x, BindingFlags.Public | BindingFlags.Instance))
				.Where(x => x != null && x.CanRead && x.CanWrite)
				.Select(x => (property: x, value: x.GetValue(dst)))
				.ToArray();
			Copy(src, dst);
			foreach (var (property, value) in kept)
				property.SetValue(dst, value);
		}

		/// <summary>
		/// Copies every public property that src can read and dst can write, by name. The Id goes
		/// along only between two lots or two lines, so a line built from a lot keeps its own.
		/// </summary>
		public static void Copy(object src, object dst)
		{
			var copyId = src is Stock == dst is Stock;
			var dstProps = dst.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(x => x.GetIndexParameters().Length == 0 && x.SetMethod?.IsPublic == true)
				.GroupBy(x => x.Name)
				.ToDictionary(x => x.Key, x => x.First());
			foreach (var srcProp in src.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
				if (srcProp.GetIndexParameters().Length > 0 || srcProp.GetMethod?.IsPublic != true)
					continue;
				if (!copyId && srcProp.Name == nameof(Id))
					continue;
				if (!dstProps.TryGetValue(srcProp.Name, out var dstProp))
					continue;
				var srcType = Nullable.GetUnderlyingType(srcProp.PropertyType) ?? srcProp.PropertyType;
				var dstType = Nullable.GetUnderlyingType(dstProp.PropertyType) ?? dstProp.PropertyType;
				var value = srcProp.GetValue(src);
				if (value == null) {
					if (!dstProp.PropertyType.IsValueType || Nullable.GetUnderlyingType(dstProp.PropertyType) != null)
						dstProp.SetValue(dst, null);
					continue;
				}
				if (dstType.IsAssignableFrom(srcType))
					dstProp.SetValue(dst, value);
				else if (IsNumber(srcType) && IsNumber(dstType))
					dstProp.SetValue(dst, Convert.ChangeType(value, dstType));
			}
		}

		private static bool IsNumber(Type type)
		{
			return type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)
				|| type == typeof(decimal) || type == typeof(double) || type == typeof(float);
		}

		/// <summary>
		/// A detached copy with the same Id, to edit without touching the loaded lot.
		/// </summary>
		public virtual Stock Clone()
		{
			var clone = new Stock();
			Copy(this, clone);
			return clone;
		}

		/// <summary>
		/// Takes quantity from the free goods into the reserve of a document. Nothing happens for
		/// a zero quantity; more than is free throws.
		/// </summary>
		public virtual (StockLog, StockReserve) Reserve(BaseDoc doc, decimal quantity)
		{
			if (quantity == 0)
				return (null, null);
			if (Quantity < quantity)
				throw new EndUserException($"У позиции {Product} нет достаточного количества, требуется {quantity} в наличии {Quantity}");
			Quantity -= quantity;
			ReservedQuantity += quantity;
			return (new StockLog(Id, nameof(ReservedQuantity), ReservedQuantity), new StockReserve(this, doc, quantity));
		}

		/// <summary>
		/// Gives reserved quantity of a document back to the free goods; the reserve record holds
		/// a negative quantity, so the reserves of a document sum to what it still holds.
		/// </summary>
		public virtual (StockLog, StockReserve) Release(BaseDoc doc, decimal quantity)
		{
			if (quantity == 0)
				return (null, null);
			if (ReservedQuantity < quantity)
				throw new EndUserException($"У позиции {Product} нет достаточного количества в резерве, требуется {quantity} в резерве {ReservedQuantity}");
			ReservedQuantity -= quantity;
			Quantity += quantity;
			return (new StockLog(Id, nameof(ReservedQuantity), ReservedQuantity), new StockReserve(this, doc, -quantity));
		}

		/// <summary>
		/// Releases a reserve that has no document here (an internet order) and saves the log.
		/// </summary>
		public virtual void Release(ISession session, decimal quantity)
		{
			if (quantity == 0)
				return;
			if (ReservedQuantity < quantity)
				throw new EndUserException($"У позиции {Product} нет достаточного количества в резерве, требуется {quantity} в резерве {ReservedQuantity}");
			ReservedQuantity -= quantity;
			Quantity += quantity;
			session.Save(new StockLog(Id, nameof(ReservedQuantity), ReservedQuantity));
			session.Update(this);
		}

		// Sets the quantity even when it goes below zero, as a sale from stock may.
		public virtual void SetQuantityNoValidate(decimal quantity)
		{
			_quantity = quantity;
			OnPropertyChanged(nameof(Quantity));
		}

		/// <summary>
		/// The lot of single units made by opening one pack of this lot: the pack price is split
		/// over the units and rounded as the settings say. With makeReserve the units stay in transit
		/// (not for sale) until the document that opens the pack posts. Nothing is saved here.
		/// </summary>
		public virtual Stock Unpack(uint multiplicity, Rounding rounding, bool makeReserve)
		{
			if (multiplicity == 0)
				multiplicity = 1;
			var dst = Clone();
			dst.Id = Guid.Empty;
			dst._tmpId = Guid.NewGuid();
			dst.UnpackingSource = this;
			dst.Unpacked = true;
			dst.Multiplicity = (int)multiplicity;
			dst.Quantity = multiplicity;
			dst.ReservedQuantity = 0;
			if (makeReserve)
				dst.Status = StockStatus.InTransit;
			dst.SupplyQuantity = multiplicity;
			dst.RetailCost = Round(RetailCost / multiplicity, rounding);
			dst.SupplierCost = SupplierCost / multiplicity;
			dst.SupplierCostWithoutNds = SupplierCostWithoutNds / multiplicity;
			dst.ProducerCost = ProducerCost / multiplicity;
			dst.NdsAmount = NdsAmount / multiplicity;
			dst.IsNew = true;
			return dst;
		}

		/// <summary>
		/// Rounds a price to the step of the setting: kopecks, 10 kopecks, 50 kopecks or a ruble.
		/// </summary>
		public static decimal? Round(decimal? value, Rounding rounding)
		{
			if (value == null)
				return null;
			var step = rounding == Rounding.To0_10 ? 0.10m
				: rounding == Rounding.To0_50 ? 0.50m
				: rounding == Rounding.To1_00 ? 1m
				: 0.01m;
			return Math.Round(value.Value / step, MidpointRounding.AwayFromZero) * step;
		}

		/// <summary>
		/// Picks the waybill settings of the lot's address, which decide how VAT enters prices.
		/// </summary>
		public virtual void Configure(NotifyValue<Settings> settings)
		{
			WaybillSettings = settings.Value?.Waybills
				.FirstOrDefault(x => x.BelongsToAddress?.Id == Address?.Id);
		}

		/// <summary>
		/// Recomputes the marking state from the codes of the lot: strict once every unit has a
		/// visible code; a lot on hold becomes available once none of its codes waits for the
		/// tracking system.
		/// </summary>
		public virtual void CheckMarking(List<Sgtin> sgtins)
		{
			Remember(nameof(IsStrictMarking), IsStrictMarking);
			Remember(nameof(Status), Status);
			var codes = sgtins.Where(x => !x.Hidden && x.StockId == Id && x.State != SgtinState.Sold).ToList();
			IsStrictMarking = IsMarking && codes.Count > 0 && codes.Count >= Quantity + ReservedQuantity;
			if (Status == StockStatus.OnHold && codes.Count > 0 && codes.All(x => !x.IsNotAvailable))
				Status = StockStatus.Available;
		}

		private void Remember(string property, object value)
		{
			if (!_origins.ContainsKey(property))
				_origins[property] = value;
		}

		private List<StockLog> ChangedLogs(string[] properties)
		{
			var logs = new List<StockLog>();
			foreach (var property in properties) {
				if (!_origins.TryGetValue(property, out var origin))
					continue;
				var value = GetType().GetProperty(property).GetValue(this);
				if (!Equals(origin, value))
					logs.Add(new StockLog(Id, property, value));
				_origins.Remove(property);
			}
			return logs;
		}

		/// <summary>
		/// Writes a StockLog for each named property whose value changed since CheckMarking;
		/// with a list given the logs are collected there instead of being saved.
		/// </summary>
		public virtual void LogPropertyChanges(ISession session, string[] properties, IList<StockLog> collected = null)
		{
			foreach (var log in ChangedLogs(properties)) {
				if (collected != null)
					collected.Add(log);
				else
					session.Save(log);
			}
		}

		public virtual async Task LogPropertyChanges(ISessionAsync session, string[] properties)
		{
			foreach (var log in ChangedLogs(properties))
				await session.Save(log);
		}

		/// <summary>
		/// Counts the scanned codes of the lot and those still unconfirmed by the tracking system.
		/// </summary>
		public virtual void DefineScanQuantity(List<Sgtin> sgtins)
		{
			var codes = sgtins.Where(x => !x.Hidden && x.StockId == Id).ToList();
			ScanQuantity = codes.Count;
			CountSgtinIsNotAvailable = codes.Count(x => x.IsNotAvailable);
		}

		public virtual async Task DefineScanQuantity(ISessionAsync session)
		{
			var id = Id;
			var sgtins = await session.Query<Sgtin>().Where(x => x.StockId == id && !x.Hidden).ToList();
			DefineScanQuantity(sgtins);
		}

		/// <summary>
		/// Marks that count units wait for the tracking system to confirm their codes; the log is
		/// for the caller to save with the lot.
		/// </summary>
		public virtual StockLog WaitConfirmSgtin(int count)
		{
			WaitConfirmSgtinQuantity += count;
			IsNew = true;
			return new StockLog(Id, nameof(WaitConfirmSgtinQuantity), WaitConfirmSgtinQuantity);
		}

		/// <summary>
		/// Takes the marking off the lot: no category, no GTIN, nothing to wait for.
		/// </summary>
		public virtual void ResetMarking()
		{
			KatMark = (int)KatMarking.Unmarket;
			Gtin = null;
			IsStrictMarking = false;
			if (Status == StockStatus.OnHold)
				Status = StockStatus.Available;
			OnPropertyChanged(nameof(IsMarking));
		}

		/// <summary>
		/// Lots of an address that can be sold or moved: visible, available and with free goods.
		/// </summary>
		public static IQueryable<Stock> AvailableStocks(IStatelessSession session, Address address)
		{
			return session.Query<Stock>()
				.Where(x => x.Address == address && !x.Hidden && x.Status == StockStatus.Available && x.Quantity > 0);
		}

		/// <summary>
		/// Lots holding a visible code with this value.
		/// </summary>
		public static IQueryable<Stock> SearchBySgtins(IStatelessSession session, string code)
		{
			var stockIds = session.Query<Sgtin>()
				.Where(x => x.Code == code && !x.Hidden)
				.Select(x => x.StockId);
			return session.Query<Stock>().Where(x => stockIds.Contains((Guid?)x.Id));
		}

		/// <summary>
		/// Lots waiting for their codes to be confirmed (status On hold).
		/// </summary>
		public static IQueryable<Stock> StocksStutusOnHold(ISession session)
		{
			return session.Query<Stock>().Where(x => x.Status == StockStatus.OnHold && !x.Hidden);
		}

		public override string ToString() => Product;
	}
}
