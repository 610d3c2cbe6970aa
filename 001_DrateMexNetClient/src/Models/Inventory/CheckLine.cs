/*
 * Models one line of a sales or return check, along with the stock, pricing and marking-code
 * bookkeeping around it. Constructors build a line from a stock batch, a barcode product, a
 * catalog product, a gift card or a discount bonus, and they truncate prices to two decimals. The
 * Quantity and Price setters guard bonus and reservation lines and raise change notifications for
 * the sums derived from them. Marking codes go through AddSgtin, which validates each code and
 * grows Quantity through TryUpdateQuantity. UpdateStock and CreateUnpackDoc apply the finished
 * line to stock, and UpdateStock and AddSgtin throw if Doc is not set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.Caliburn.PlatformProvider;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls.Behaviors;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Contract;
using Common.NHibernate;
using Common.Tools;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class CheckLine : BaseLine, IInlineEditable, IHasPriority
	{
		private decimal _quantity;
		private uint _confirmedQuantity;
		private decimal? _price;
		private int _posNr;
		private DiscountType _discountType;
		/// <summary>
		/// A line starts with NotDiscount set to true until something clears it.
		/// </summary>
		private bool _notDiscount = true;
		/// <summary>
		/// Backing value for Value and EditableValue; see Value for when it is overwritten.
		/// </summary>
		private uint _value;

		public virtual IList<CheckLineSgtin> Sgtins { get; protected set; } = new List<CheckLineSgtin>();

		public CheckLine()
		{
		}

		public CheckLine(Check doc, decimal? quantity = null)
		{
			Doc = doc;
			Quantity = quantity ?? 0;
		}

		public CheckLine(Stock stock, uint quantity, bool hasReservation = false)
		{
			// A stock multiplicity above 1 is capped to 1 here; values of 1 or less are copied
			// unchanged.
			if (stock.Multiplicity > 1)
				Multiplicity = 1;
			else
				Multiplicity = stock.Multiplicity;
			WaybillLineId = stock.WaybillLineId;
			// Without a reservation the free stock must cover the quantity; with one, the reserved
			// stock must cover it instead.
			if (!hasReservation && stock.Quantity < quantity)
				throw new EndUserException($"У позиции {stock.Product} нет достаточного количества, требуется {quantity} в наличии {stock.Quantity}");
			if (hasReservation && stock.ReservedQuantity < quantity)
				throw new EndUserException($"У позиции {stock.Product} нет достаточного количества в резерве, требуется {quantity} в резерве {stock.ReservedQuantity}");
			Stock = stock;
			Models.Inventory.Stock.Copy(stock, this);
			Quantity = quantity;
			// Truncates rather than rounds: a retail cost of 12.349 gives 12.34, and a missing
			// retail cost gives 0.
			Price = Math.Truncate((stock.RetailCost ?? 0) * 100) / 100;
			// The per-unit VAT is floored to hundredths before it is scaled by quantity. For
			// example, NdsAmount 10 over SupplyQuantity 3 gives floor(333.33) = 333, times
			// quantity 2 is 666, and divided by 100 is 6.66. If either value is zero, NdsAmount is
			// left unset here.
			if (stock.NdsAmount > 0 && stock.SupplyQuantity > 0)
				NdsAmount = Math.Floor((decimal)stock.NdsAmount * 100 / stock.SupplyQuantity) * quantity / 100;
		}

		/// <summary>
		/// Runs the stock constructor first, so the same availability checks apply before the
		/// unpacking source stock is attached.
		/// </summary>
		public CheckLine(Stock stock, Stock stockForUnpacking, uint quantity)
			: this(stock, quantity)
		{
			StockForUnpacking = stockForUnpacking;
		}

		/// <summary>
		/// Catalog fields come from the protected product constructor; the producer and the barcode
		/// come from the barcode entry.
		/// </summary>
		public CheckLine(BarcodeProducts barcodeProduct, uint quantity, decimal price)
			: this(barcodeProduct.Product)
		{
			Multiplicity = 1;
			BarcodeProduct = barcodeProduct;
			Barcode = barcodeProduct.EAN13.ToString();
			Producer = barcodeProduct.Producer.Name;
			ProducerId = barcodeProduct.Producer.Id;
			Quantity = quantity;
			RetailCost = Math.Truncate(price * 100) / 100;
			Price = Math.Truncate(price * 100) / 100;
		}

		public CheckLine(Product product, uint quantity, decimal price, uint multiplicity = 1)
			: this(product)
		{
			Multiplicity = (int)multiplicity;
			Quantity = quantity;
			RetailCost = Math.Truncate(price * 100) / 100;
			Price = Math.Truncate(price * 100) / 100;
		}

		protected CheckLine(Product product)
		{
			Product = product.Name;
			CatalogGuidId = product.Catalog.GuidId;
			ProductGuidId = product.GuidId;
			VitallyImportant = product.Catalog.VitallyImportant;
			NomenclatureCode = product.NomenclatureCode;
		}

		/// <summary>
		/// A gift-card line always holds quantity 1 and treats VAT 20 as included in the price: a
		/// nominal of 1200 gives NdsAmount 1200*20/120 = 200. Depending on the group's UseBarcode,
		/// either Barcode or SerialNumber gets the card code and the other is left empty.
		/// </summary>
		public CheckLine(GiftCard giftCard)
		{
			Multiplicity = 1;
			GiftCard = giftCard;
			Barcode = giftCard.GiftCardsGroup.UseBarcode ? giftCard.Barcode : string.Empty;
			SerialNumber = !giftCard.GiftCardsGroup.UseBarcode ? giftCard.Barcode : string.Empty;
			Product = giftCard.GiftCardsGroup.Name;
			Producer = "Подарочный сертификат";
			Quantity = 1;
			RetailCost = Math.Truncate(giftCard.GiftCardsGroup.Nominal * 100) / 100;
			Price = Math.Truncate(giftCard.GiftCardsGroup.Nominal * 100) / 100;
			VitallyImportant = false;
			Nds = 20;
			NdsAmount = RetailCost * Nds / (100 + Nds);
		}

		public CheckLine(DiscountBonus bonus, Stock stock, decimal quantity)
			:this(stock, (uint)quantity)
		{
			this.Multiplicity = 1;
			this.DiscountBonus = bonus;
			bonus.DiscountType.ApplyDiscount(this, bonus.DiscountMethod, bonus.Discount);
			// SetQuantity writes the exact decimal quantity without the setter's checks. IsBonus
			// is set last because once it is true, the Quantity and Price setters throw on any
			// change.
			this.SetQuantity(quantity);
			this.IsBonus = true;
		}

		public virtual BarcodeProducts BarcodeProduct { get; set; }

		[Ignore]
		public virtual DiscountBonus DiscountBonus { get; set; }

		[Style("Product", Description = "Бонусный товар", Priority = -3)]
		public virtual bool IsBonus { get; set; }

		[SnakeCase]
		public virtual uint DiscountBonusSales { get; set; }

		[SnakeCase]
		public virtual Guid? DiscountLineId { get; set; }

		[Ignore]
		public virtual DiscountType DiscountType
		{
			get => _discountType;
			set
			{
				// IsProductDayPromotion depends on DiscountType, so its notification is raised
				// only when the value actually changed.
				if (OnPropertyChanged(ref _discountType, value))
					OnPropertyChanged(nameof(IsProductDayPromotion));
			}
		}

		[Ignore]
		public virtual DiscountMethod? DiscountMethod { get; set; }

		[Ignore]
		public virtual decimal? Discount { get; set; }

		[Style(Description = "Товар с маркировкой", Priority = -2)]
		public override bool IsMarking => Stock?.IsMarking == true;

		[Ignore]
		public override BaseDoc Owner => Doc ?? throw new InvalidOperationException();

		public override Stock GetStock() => Stock;

		public virtual Check Doc { get; set; }

		public virtual GiftCard GiftCard { get; set; }

		Guid? IHasPriority.ProductId => ProductGuidId;

		uint? IHasPriority.AddressId => Doc?.Address?.Id;

		[Ignore]
		public virtual CheckRecipe CheckRecipe { get; set; }

		[SnakeCase]
		public virtual bool NoSgtinKatMark2 { get; set; }

		public override decimal Quantity
		{
			get => _quantity;
			set
			{
				// Assigning the current value does nothing and never throws, even on bonus or
				// reservation lines.
				if (_quantity != value) {
					if (IsBonus)
						throw new Exception("Не допускается изменение количества у бонусного товара!");
					if (Doc?.HasReservation == true)
						throw new Exception("Не допускается изменение количества у товара Интернет-заказа, частичная продажа по одной позиции не доступна.");
					SetQuantity(value);
				}
			}
		}

		/// <summary>
		/// Raw quantity write used by the setter and the bonus constructor. It notifies every
		/// property computed from Quantity so that bound views refresh.
		/// </summary>
		private void SetQuantity(decimal quantity)
		{
			if (_quantity != quantity) {
				_quantity = quantity;
				OnPropertyChanged(nameof(Quantity));
				OnPropertyChanged(nameof(DisplayedQuantity));
				OnPropertyChanged(nameof(RetailSum));
				OnPropertyChanged(nameof(Sum));
				OnPropertyChanged(nameof(DiscontSum));
				OnPropertyChanged(nameof(GiftCardSum));
				OnPropertyChanged(nameof(Confirmed));
				OnPropertyChanged(nameof(NotConfirmed));
				OnPropertyChanged(nameof(AllowReturn));
				OnPropertyChanged(nameof(IsProductDayPromotion));
				OnPropertyChanged(nameof(IsMarking));
			}
		}

		public virtual decimal? Price
		{
			get => _price;
			set
			{
				// Setting an unchanged price never throws; an actual change is refused on bonus
				// lines.
				if (_price != value) {
					if (IsBonus)
						throw new Exception("Для бонусного товара недопускается изменение стоимости!");
					_price = value;
					OnPropertyChanged(nameof(Price));
					OnPropertyChanged(nameof(Sum));
					OnPropertyChanged(nameof(DiscontSum));
				}
			}
		}

		public virtual void StockChanged()
		{
			OnPropertyChanged(nameof(Stock));
		}

		public virtual string DisplayedQuantity => GetDisplayQuantity(Quantity);

		/// <summary>
		/// The null-coalescing applies to the whole product, so a missing RetailCost yields 0.
		/// </summary>
		public virtual decimal RetailSum => Quantity * RetailCost ?? 0;

		/// <summary>
		/// Sum uses Price and falls back to RetailCost. With quantity 2, RetailCost 100 and Price
		/// 90, RetailSum is 200, Sum is 180 and DiscontSum is 20.
		/// </summary>
		public virtual decimal Sum => Quantity * (Price ?? RetailCost) ?? 0;

		public virtual decimal DiscontSum => RetailSum - Sum;

		public virtual decimal GiftCardSum { get; set; }

		[Style(Description = "Товар Дня", Priority = -1)]
		public virtual bool IsProductDayPromotion => DiscountType?.DiscountAlgorithmId == DiscountAlgorithmEnum.ProductOfTheDay;

		[Ignore]
		public virtual decimal StockSum => Stock != null ? Quantity * RetailCost ?? 0 : 0;

		public virtual decimal FreeSaleSum => Stock == null ? Quantity * RetailCost ?? 0 : 0;

		public override decimal MarkupBonus { get; set; }

		public override decimal JunkBonus { get; set; }

		public override decimal EmployeeBonus { get; set; }

		public virtual Stock Stock { get; set; }

		public virtual Stock StockForUnpacking { get; set; }

		/// <summary>
		/// Quantity and price are written straight into the fields, which bypasses the bonus and
		/// reservation guards in the setters. Id, Doc and Sgtins are then reset, so the copy is a
		/// new, unattached line with no marking codes.
		/// </summary>
		public virtual CheckLine Clone()
		{
			var line = new CheckLine();
			line._quantity = Quantity;
			line._price = Price;
			line.Priority = Priority;
			line.NomenclatureCode = NomenclatureCode;
			Stock.Copy(this, line);
			line.Id = Guid.Empty;
			line.Doc = null;
			line.Sgtins = new List<CheckLineSgtin>();
			return line;
		}

		[Ignore]
		public virtual uint Value
		{
			// Reading Value resyncs it to Quantity truncated to uint, so a set value that differs
			// from Quantity lasts only until the next read. EditableValue returns the stored value
			// without this resync.
			get {
				if (_value != (uint)Quantity) {
					_value = (uint)Quantity;
				}
				return _value;
			}
			set => _value = value;
		}

		[Ignore]
		public virtual uint EditableValue => _value;

		public virtual uint? Divider { get; set; }

		[Ignore]
		public virtual uint ConfirmedQuantity
		{
			get => _confirmedQuantity;
			set
			{
				if (_confirmedQuantity != value) {
					_confirmedQuantity = value;
					OnPropertyChanged(nameof(ConfirmedQuantity));
					OnPropertyChanged(nameof(Confirmed));
					OnPropertyChanged(nameof(NotConfirmed));
				}
			}
		}

		[Ignore]
		[Style(Description = "Подтверждена", Priority = -4)]
		public virtual bool Confirmed => ConfirmedQuantity == Quantity;

		[Ignore]
		[Style(Description = "Не подтверждена", Priority = -5)]
		public virtual bool NotConfirmed => ConfirmedQuantity != Quantity;

		[Ignore]
		[Style("Exp", Description = "Истекающий срок годности")]
		public virtual bool IsInJunkperiod { get; set; }

		[Ignore]
		[Style(Description = "Недоступно к возврату", Priority = -6)]
		public virtual bool AllowReturn
		{
			// True only on a return check, for a line without a gift card, whose AvialibleReturn
			// is 0 or below Quantity; any other check type yields false.
			get {
				if (AvialibleReturn == 0 || AvialibleReturn < Quantity) {
					if (Doc != null && Doc.CheckType == CheckType.CheckReturn) {
						return GiftCard == null;
					}
				}
				return false;
			}
		}

		public virtual CheckLine OwnerCheckLine { get; set; }

		[Style(Description = "Маркетинговые товары", Name = "MarketingPromotionCheckLine", Priority = -7)]
		public override bool IsMarketingPromotion => PromotionId != null;

		public virtual bool NotDiscount
		{
			get => _notDiscount;
			set => OnPropertyChanged(ref _notDiscount, value);
		}

		public virtual ulong? PromotionId { get; set; }

		public virtual decimal MarkupSum { get; set; }

		[SnakeCase]
		public virtual decimal BonusAmountInCurrency { get; set; }

		[SnakeCase]
		public virtual decimal BonusAmountInPoints { get; set; }

		[Ignore]
		public virtual decimal AvialibleReturn { get; set; }

		public virtual int? Priority { get; set; }

		[Ignore]
		public virtual int PosNr
		{
			get => _posNr;
			set
			{
				if (_posNr != value) {
					_posNr = value;
					OnPropertyChanged(nameof(PosNr));
				}
			}
		}

		[SnakeCase]
		public virtual string NomenclatureCode { get; set; }

		[Ignore]
		public virtual Guid? ReservationOrderId { get; set; }

		[Ignore]
		public virtual int? ReservationOrderLinesId { get; set; }

		[Ignore]
		public virtual IList<CheckLine> BonusLines { get; set; }

		public override bool GetIsStrictMarking()
		{
			return Stock?.GetIsStrictMarking() ?? false;
		}

		/// <summary>
		/// Applies the line to its stock batch and returns the stock action plus an optional
		/// reservation log for the caller to persist; a line without stock returns two nulls.
		/// </summary>
		public virtual (StockAction, StockLog) UpdateStock()
		{
			if (Doc == null)
				throw new InvalidOperationException();
			if (Stock == null)
				return (null, null);
			if (Doc.CheckType == CheckType.CheckReturn) {
				// A return adds the quantity back with no change marker and no reservation
				// handling.
				Stock.Quantity += Quantity;
				var action = new StockAction(ActionType.CheckReturn, ActionTypeChange.NoChange, Stock, Doc, Quantity, DiscontSum);
				return (action, null);
			}
			StockLog stockLog = null;
			// On a reserved check the reservation is released before the stock quantity is
			// decreased without validation.
			if (Doc.HasReservation) {
				var (log, _) = Stock.Release(Doc, Quantity);
				stockLog = log;
			}
			Stock.SetQuantityNoValidate(Stock.Quantity - Quantity);
			var act = new StockAction(ActionType.Check, ActionTypeChange.Dec, Stock, Doc, Quantity, DiscontSum);
			return (act, stockLog);
		}

		/// <summary>
		/// Marked goods are confirmed only by scanning codes in AddSgtin, so this returns false for
		/// them. Otherwise each call confirms one unit until ConfirmedQuantity reaches Quantity.
		/// </summary>
		public virtual bool TryConfirm()
		{
			if (IsMarking)
				return false;
			if (ConfirmedQuantity < Quantity) {
				ConfirmedQuantity++;
				return true;
			}
			return false;
		}

		public static void CheckSgtin(Sgtin sgtin)
		{
			// When the frontend allows checks with violations, the availability check is skipped
			// entirely.
			if (Frontend.IsCheckWithViolation) {
				return;
			}
			if (sgtin.IsNotAvailable) {
				throw new EndUserException("Отсканированный код не доступен для продажи (не получено подтверждение ФГИС МДЛП)");
			}
		}

		/// <summary>
		/// Validates a scanned marking code and attaches it to this line, raising EndUserException
		/// with a user message on each rejection; rawBarcode defaults to barcode when empty.
		/// </summary>
		public virtual async Task AddSgtin(ISessionAsync db, string barcode, string rawBarcode = null)
		{
			if (String.IsNullOrEmpty(rawBarcode))
				rawBarcode = barcode;
			if (Doc == null)
				throw new InvalidOperationException();
			if (!SgtinAction.IsMatchSgtinWater(barcode))
				throw new EndUserException("Код '" + barcode + "' не является кодом маркировки");
			// A line not yet flagged as marked can still take a code if its stock has KatMark 2;
			// the first 14 characters of the code are then stored as the stock's Gtin.
			if (!IsMarking && Stock != null) {
				if (Stock.KatMark != 2)
					throw new EndUserException("Товар '" + Product + "' не является маркированным");
				Stock.Gtin = barcode.Substring(0, 14);
			}
			var sgtin = await db.Query<Sgtin>().FirstOrDefault(x => x.Code == barcode);
			if (sgtin != null)
				CheckSgtin(sgtin);

			// For ordinary lines, a return accepts only codes recorded on the owner sale check,
			// and a sale rejects codes already in the Sold state; unpacked lines skip both checks.
			if (!IsUnpacked) {
				if (Doc.CheckType == CheckType.CheckReturn) {
					var found = await db.Query<CheckLineSgtin>()
						.Fetch(x => x.CheckLine)
						.ThenFetch(x => x.Stock)
						.FirstOrDefault(x => x.Check.Id == Doc.OwnerCheck.Id
							&& x.Check.CheckType == CheckType.SaleBuyer
							&& x.Sgtin == barcode);
					if (found == null)
						throw new EndUserException("КИЗ (код маркировки) '" + barcode + "' не был использован в соответствующем чеке продажи!");
				}
				else if (sgtin?.State == SgtinState.Sold) {
					throw new EndUserException("Отсканированный Вами КИЗ (код маркировки) '" + barcode + "' ранее уже был продан. Повторная продажа невозможна.");
				}
			}

			// A missing HonestSignId on the address blocks the scan only when the stock's KatMark
			// is not 2.
			if (string.IsNullOrWhiteSpace(Doc.Address.HonestSignId)) {
				if (Stock?.KatMark != 2) {
					throw new EndUserException($"Для реализации маркированного товара требуется указать \"Идентификатор МД в системе Честный знак\". " +
						"Зайдите в личный кабинет в раздел 'Контактная информация (об Аптеке)' и заполните поле \"Идентификатор МД\" для адреса продажи.");
				}
			}

			if (Stock?.IsValidSgtin(barcode) == false) {
				throw new EndUserException("Отсканированный КИЗ (код маркировки) '" + barcode + "' не соответствует коду Gtin товарного остатка");
			}

			// An unpacked line carries one code for all its units. The first scan stores the code
			// and a different code is rejected. Once every unit is confirmed, each further scan of
			// the same code adds one unit.
			if (IsUnpacked) {
				if (Sgtins.Count == 0)
					Sgtins.Add(new CheckLineSgtin(barcode, rawBarcode, this));
				else if (Sgtins[0].Sgtin != barcode)
					throw new EndUserException("Неверный КИЗ '" + barcode + "'. Товару уже присвоен КИЗ '" + Sgtins[0].Sgtin + "'");

				if (ConfirmedQuantity == Quantity) {
					if (!TryUpdateQuantity(Quantity + 1, out var error)) {
						throw new EndUserException(error);
					}
				}
				ConfirmedQuantity = (uint)Quantity;
			}
			else {
				if (Sgtins.Any(x => x.Sgtin.Match(barcode)))
					throw new EndUserException("КИЗ (код маркировки) '" + barcode + "' уже был добавлен для товара '" + Product + "'!");

				// When every unit already has a code, the scan grows Quantity by one through
				// TryUpdateQuantity and rethrows its error message if it refuses. For example, 2
				// codes on quantity 2 raises the quantity to 3 before the third code is added.
				if (Sgtins.Count == Quantity) {
					if (!TryUpdateQuantity(Quantity + 1, out var error)) {
						throw new EndUserException(error);
					}
				}

				ConfirmedQuantity = ConfirmedQuantity + 1;
				Sgtins.Add(new CheckLineSgtin(barcode, rawBarcode, this));
			}
		}

		/// <summary>
		/// On success, sets Quantity, trims ConfirmedQuantity to it, refreshes document totals and
		/// returns true. A null Doc, a read-only check, or selling an unpacked line at its full
		/// multiplicity throws. Every other refusal returns false with a message, and several of
		/// them also clamp Quantity to an allowed value.
		/// </summary>
		public virtual bool TryUpdateQuantity(decimal quantity, out string error)
		{
			if (Doc == null)
				throw new InvalidOperationException();
			if (Doc.Readonly)
				throw new EndUserException("Редактирование чека запрещено.");
			if (IsUnpacked && Multiplicity > 1 && quantity == Multiplicity)
				throw new EndUserException($"Продать данную позицию в количестве  '{quantity}' из '{Multiplicity}' нельзя.");
			error = null;
			if (Doc.HasReservation) {
				error = "Не допускается изменение количества у товара Интернет-заказа, частичная продажа по одной позиции не доступна";
				return false;
			}
			if (Doc.CheckType == CheckType.CheckReturn) {
				if (GiftCard != null) {
					error = "Подарочные сертификаты/карты возврату не подлежат";
					Quantity = 0;
					Doc.UpdateStat(true);
					return false;
				}
				if (quantity > AvialibleReturn) {
					error = $"Количество возврата превышает проданное, товар будет возвращен в количестве {AvialibleReturn}";
					Quantity = AvialibleReturn;
					Doc.UpdateStat(true);
					return false;
				}
			}
			else {
				if (GiftCard != null && quantity > 1) {
					error = "Подарочные сертификаты продаются по одной штуке";
					Quantity = 1;
					Doc.UpdateStat(true);
					return false;
				}
				if (quantity > Stock?.Quantity) {
					error = "В чек добавлено максимальное количество  " + Product + " , доступное на остатках по выбранной партии.";
					Quantity = Stock?.Quantity ?? 0;
					Doc.UpdateStat(true);
					return false;
				}
				if (IsBonus && Quantity != quantity) {
					error = "Для бонусного товара количество расчитывается автоматически";
					Doc.UpdateStat(true);
					return false;
				}
				if (StockForUnpacking != null) {
					// A quantity that is not a multiple of Divider is rounded up to the next
					// multiple: quantity 5 with Divider 2 gives (2+1)*2 = 6. This branch does not
					// call UpdateStat.
					if (Divider != null && quantity % Divider != 0) {
						error = $"Количество продаваемого товара должно быть кратно {Divider}";
						Quantity = ((uint)(quantity / Divider.Value) + 1) * Divider.Value;
						return false;
					}
				}
			}

			Quantity = quantity;
			// Confirmed units never exceed the new quantity, so lowering Quantity drops any
			// surplus confirmations.
			if (ConfirmedQuantity > Quantity) {
				ConfirmedQuantity = (uint)Quantity;
			}
			Doc.UpdateStat(true);
			return true;
		}

		/// <summary>
		/// For multiplicity above 1, spreads the line price over the requested check quantity:
		/// Price 100, Quantity 3 and quantity 6 give 50.00. Price must be set, since Price.Value is
		/// read.
		/// </summary>
		public virtual decimal GetPriceForCheck(decimal quantity)
		{
			if (Multiplicity > 1)
				return Math.Round(Price.Value * Quantity / quantity, 2);
			return Price.Value;
		}

		/// <summary>
		/// Converts units to fractions of a pack, rounded to three decimals: quantity 1 with
		/// Multiplicity 3 gives 0.333.
		/// </summary>
		public virtual decimal GetCheckQuntity(decimal quantity)
		{
			if (Multiplicity > 1)
				return Math.Round(quantity / Multiplicity, 3);
			return quantity;
		}

		protected override decimal CalculateEmployeeBonus(decimal bonus)
		{
			// Treats bonus as a percentage of the unit price, falling back to RetailCost: a price
			// of 250 and a bonus of 4 give 10.00.
			return Math.Round((Price ?? RetailCost ?? 0) * bonus / 100.0m, 2);
		}

		public virtual void CalculateDiscountBonusSales()
		{
			// A bonus line counts how many full bonus portions its quantity holds, for example
			// quantity 5 over BonusQuantity 2 gives 2; a non-bonus line is reset to 0.
			if (IsBonus) {
				if (DiscountBonus != null)
					DiscountBonusSales = (uint)(Quantity / DiscountBonus.BonusQuantity);
			}
			else if (DiscountBonusSales > 0) {
				DiscountBonusSales = 0;
			}
		}

		public virtual void LoadCatalogInfo(NHibernate.IStatelessSession session)
		{
			// Leaves NomenclatureCode null when no product matches ProductGuidId.
			var product = session.Query<Product>().Where(c => c.GuidId == ProductGuidId).FirstOrDefault();
			NomenclatureCode = product?.NomenclatureCode;
		}

		/// <summary>
		/// Unpacks from StockForUnpacking into this line's stock, for sale lines only. Returns,
		/// lines without an unpacking source and lines without a Doc do nothing.
		/// </summary>
		public virtual async Task CreateUnpackDoc(ISessionAsync sessionAsync, App user, Login login, string sgtin)
		{
			if (Doc == null || Doc.CheckType == CheckType.CheckReturn || StockForUnpacking == null)
				return;

			// The order of steps matters: the document is created before the line is added, the
			// line's log and reservation info are saved next, and posting comes last.
			var unpack = new UnpackingDoc(Doc.Address, user, login);
			await unpack.Create(sessionAsync, user, login);
			var line = new UnpackingLine(unpack, StockForUnpacking, Stock, out var log, out var reserveInfo);
			await unpack.AddLine(sessionAsync, line, sgtin);
			await sessionAsync.SaveNotNull(log);
			await sessionAsync.SaveNotNull(reserveInfo);
			await unpack.Post(sessionAsync);
		}
	}
}
