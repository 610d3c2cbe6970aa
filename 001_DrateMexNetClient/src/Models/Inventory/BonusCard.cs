/*
 * Models a customer bonus card that earns points from closed sale checks and spends them as price
 * cuts on check lines. Apply spends the temporary AmountTemp balance: it lowers the prices of
 * eligible lines and records the spent points on each line. Save then posts the check's spent
 * points as a write-off and its sum as an accrual, adding a BonusCardDetail history row for each.
 * Every rate and exclusion comes from DiscountType, so Find and GetByBarcodeOrPhone load it with
 * its product lines before Apply runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class BonusCard : BaseSync2, IDataErrorInfo2, IDiscountCard
	{
		public BonusCard()
		{
			Details = new List<BonusCardDetail>();
		}

		public BonusCard(Address address)
			: this()
		{
			IsNew = true;
			IssueDate = SystemTime2.Now();
			Address = address;
			Subscribed = true;
		}

		/// <summary>
		/// Unlike the address-only constructor, this one leaves Subscribed false.
		/// </summary>
		public BonusCard(DiscountType discountType, Address address, string barcode, string person)
			: this()
		{
			IsNew = true;
			IssueDate = SystemTime2.Now();
			DiscountType = discountType;
			Address = address;
			Barcode = barcode;
			Person = person;
		}

		public virtual Guid Id { get; set; }
		public virtual IList<BonusCardDetail> Details { get; set; }

		public virtual DiscountType DiscountType { get; set; }
		public virtual string Barcode { get; set; }
		public virtual string Person { get; set; }
		public virtual DateTime IssueDate { get; set; }
		public virtual DateTime? ValidDate { get; set; }
		public virtual Address Address { get; set; }
		public virtual string Phone { get; set; }
		public virtual string Email { get; set; }
		/// <summary>
		/// Current point balance: Save lowers it by the points spent on a check and raises it by
		/// the points accrued.
		/// </summary>
		public virtual decimal Amount { get; set; }

		/// <summary>
		/// Временное поле использующее для расчетов при добавлении бонусной карты в чек
		/// Скидка скрывает бонусные баллы и позволяет, при необходимости, работать с ними без изменения карты
		/// Фактически, скидка на сумму баллов, которые мы хотим учесть в скидке из списанной суммы
		/// </summary>
		[Ignore]
		public virtual decimal AmountTemp { get; set; }

		/// <summary>
		/// Сумма баллов в рублях, например, есть 200 баллов и процент оплаты рублями 80%, баллами 20% от суммы
		/// sum = 200 * 0.20 = 40 р
		/// </summary>
		public virtual decimal AmountSum => Math.Round(Amount * DiscountType.BonusPaymentValue, 2);

		/// <summary>
		/// Running totals kept by Save: AmountAll sums accrued points, SpentAll sums written-off
		/// points, and Sum adds the check sums that earned points.
		/// </summary>
		public virtual decimal AmountAll { get; set; }
		public virtual decimal SpentAll { get; set; }
		public virtual decimal Sum { get; set; }
		public virtual string Note { get; set; }
		public virtual bool Subscribed { get; set; }
		/// <summary>
		/// Save sets this whenever it posts a write-off or an accrual.
		/// </summary>
		public virtual DateTime? LastAccured { get; set; }

		public virtual string AddressName => Address?.Name ?? "";

		public virtual bool IsValid
		{
			get
			{
				// A card with no ValidDate never expires. The extra day keeps a midnight ValidDate
				// valid until the following midnight.
				if (ValidDate == null)
					return true;
				if (ValidDate.Value.AddDays(1) > SystemTime2.Now())
					return true;
				return false;
			}
		}

		public virtual string[] FieldsForValidate => new[] {
			nameof(DiscountType), nameof(Barcode), nameof(Person), nameof(Email), nameof(Phone)
		};

		public virtual string Error { get; }

		public virtual string this[string columnName]
		{
			get
			{
				// The empty check for Barcode comes before the digit check, so All never runs on a
				// null Barcode. Phone is validated only when filled in, and its message comes from
				// Util.ValidatePhone.
				if (columnName == nameof(DiscountType) && DiscountType == null)
					return "Не указан вид скидки";
				if (columnName == nameof(Barcode) && string.IsNullOrEmpty(Barcode))
					return "Поле 'Номер карты' должно быть заполнено";
				if (columnName == nameof(Barcode) && !Barcode.All(char.IsDigit))
					return "Поле 'Номер карты' может содержать только цифры";
				if (columnName == nameof(Person) && string.IsNullOrEmpty(Person))
					return "Поле 'ФИО покупателя' должно быть заполнено";
				if (columnName == nameof(Phone) && !string.IsNullOrEmpty(Phone))
					return Util.ValidatePhone(Phone, "Мобильный телефон");
				return null;
			}
		}

		public override bool Equals(object obj)
		{
			var other = obj as BonusCard;
			if (other == null)
				return false;
			// Two unsaved cards (both Ids empty) compare by base equality. Otherwise the Ids
			// decide, so an unsaved card never equals a saved one.
			if (Id == Guid.Empty && other.Id == Guid.Empty)
				return base.Equals(obj);
			return Id == other.Id;
		}

		public override int GetHashCode()
		{
			// Matches Equals: the base hash is used while Id is empty and the Id hash once it is
			// set, so the hash changes when the card is first saved.
			if (Id == Guid.Empty)
				return base.GetHashCode();
			return Id.GetHashCode();
		}

		public virtual void Save(ISession session, Check check)
		{
			if (check.CheckType == CheckType.CheckReturn)
				throw new EndUserException("Для чека возврата нельзя применить бонусную карту!");
			if (check.Status == CheckStatus.Open)
				throw new EndUserException("Чек должен быть закрыт!");
			// The card is saved first, so it has an Id before the detail rows that reference it
			// are saved.
			if (Id == Guid.Empty)
				session.Save(this);
			// The write-off is posted before the accrual. For example, with Amount 50, 20 points
			// spent, a check Sum of 110 and BonusAccuralValue 10, Amount becomes 50 - 20 + 11 =
			// 41.
			var destroyAmount = check.BonusAmountInPoints;
			if (destroyAmount > 0) {
				Amount -= destroyAmount;
				SpentAll += destroyAmount;
				var oper = new BonusCardDetail(this, check, BonusCardOperation.WriteOff, destroyAmount);
				session.Save(oper);
				Details.Add(oper);
				LastAccured = SystemTime2.Now();
			}
			// Points are earned on the whole check sum; Sum grows only when at least one point is
			// accrued.
			var paysum = check.Sum;
			var accrualAmount = CalcAmountRound(paysum);
			if (accrualAmount > 0) {
				Amount += accrualAmount;
				AmountAll += accrualAmount;
				Sum += paysum;
				var oper = new BonusCardDetail(this, check, BonusCardOperation.Accural, accrualAmount);
				session.Save(oper);
				Details.Add(oper);
				LastAccured = SystemTime2.Now();
			}
			IsNew = true;
			session.Update(this);
		}

		public virtual async Task Save(ISessionAsync sessionAsync, Check check)
		{
			if (check.CheckType == CheckType.CheckReturn)
				throw new EndUserException("Для чека возврата нельзя применить бонусную карту!");
			// Takes the same steps as the session overload and awaits each save. It enforces only
			// the return-check rule and ends with Save instead of Update.
			if (Id == Guid.Empty)
				await sessionAsync.Save(this);
			var destroyAmount = check.BonusAmountInPoints;
			if (destroyAmount > 0) {
				Amount -= destroyAmount;
				SpentAll += destroyAmount;
				var oper = new BonusCardDetail(this, check, BonusCardOperation.WriteOff, destroyAmount);
				await sessionAsync.Save(oper);
				Details.Add(oper);
				LastAccured = SystemTime2.Now();
			}
			var paysum = check.Sum;
			var accrualAmount = CalcAmountRound(paysum);
			if (accrualAmount > 0) {
				Amount += accrualAmount;
				AmountAll += accrualAmount;
				Sum += paysum;
				var oper = new BonusCardDetail(this, check, BonusCardOperation.Accural, accrualAmount);
				await sessionAsync.Save(oper);
				Details.Add(oper);
				LastAccured = SystemTime2.Now();
			}
			IsNew = true;
			await sessionAsync.Save(this);
		}

		/// <summary>
		/// Округление: 0.49 копеек/50 коп вниз,  от 0.50/ 0.51 вверх.
		/// </summary>
		public virtual decimal CalcAmountRound(decimal paysum)
		{
			// Subtracting 0.49 before rounding pulls fractions down. For example, 105 / 10 = 10.5
			// gives 10.01, which rounds to 10, and 110 / 10 = 11 gives 10.51, which rounds to 11.
			return Math.Round(paysum / DiscountType.BonusAccuralValue - 0.49M);
		}

		/// <summary>
		/// Округление до сотых
		/// </summary>
		public virtual decimal CalcPaymentSum(decimal amount)
		{
			// Converts points to currency, e.g. 150 points at a BonusPaymentValue of 0.2 give
			// 30.00.
			return Math.Round(amount * DiscountType.BonusPaymentValue, 2);
		}

		public virtual void Apply(Check check)
		{
			if (check.CheckType == CheckType.CheckReturn)
				throw new EndUserException("Для чека возврата нельзя применить бонусную карту!");
			// Sorting by RetailCost descending lets the most expensive lines use up the bonus
			// first.
			var lines = check.Lines.OrderByDescending(x => x.RetailCost);
			foreach (var line in lines) {
				// Recomputed on every line because each eligible line lowers
				// check.BonusCard.AmountTemp, which turns the remaining points into currency.
				var bonusAmount = Math.Round(check.BonusCard.AmountTemp * DiscountType.BonusPaymentValue, 2);
				line.BonusAmountInCurrency = 0;
				line.BonusAmountInPoints = 0;
				//Если позиция без скидки и есть бонусная скидка
				var isBonus = line.IsBonus;
				// A line is eligible only if it is not itself a bonus line, its product is not
				// listed in DiscountType.Lines, and, when BonusSkipDiscount is set, it has no
				// other discount. Ineligible lines keep the zeroed bonus fields.
				if (!isBonus
					&& DiscountType.Lines.Count(x => line.Stock.ProductGuidId == x.Product.GuidId) <= 0
					&& (!DiscountType.BonusSkipDiscount || line.DiscontSum == 0)) {
					//Вычисляем сумму списания бонусов, если бонусов больше чем стоит сам товар, то списываем все, но не меньше процента списания
					var price = line.Price ?? 0;
					// Per-unit cap: BonusPercentPayment percent of the price. For example, price
					// 100 at 20 percent gives 20.00 per unit.
					var bonusPrice = decimal.Round(price * (decimal)DiscountType.BonusPercentPayment / 100, 2);
					var bonusPriceTotal = bonusPrice * line.Quantity;
					// There are three cases: no bonus left, bonus smaller than the line's cap
					// (spend it all), or enough bonus (cut each unit by the full cap).
					if (bonusAmount <= 0)
						line.BonusAmountInCurrency = 0;
					else if (bonusAmount - bonusPriceTotal < 0) {
						//Цена со снятием бонусов за вычетом копеек
						line.Price = price - decimal.Round(bonusAmount / line.Quantity - 0.0045M, 2);
						// Subtracting 0.0045 before rounding keeps the cut from exceeding the
						// bonus. For example, bonus 10 over 3 units gives 3.3333 - 0.0045 =
						// 3.3288, which rounds to 3.33, so 9.99 is spent.
						line.BonusAmountInCurrency = (price - line.Price ?? 0) * line.Quantity;
					}
					else {
						// Enough bonus is left, so each unit drops by the full cap.
						line.Price = price - bonusPrice;
						line.BonusAmountInCurrency = bonusPriceTotal;
					}

					// Converts the spent currency back to points, with +0.49 pulling the fraction
					// up. For example, 9.99 / 0.2 = 49.95 becomes 50.44, which rounds to 50.
					line.BonusAmountInPoints = decimal.Round(line.BonusAmountInCurrency / DiscountType.BonusPaymentValue + 0.49M);
					check.BonusCard.AmountTemp -= line.BonusAmountInPoints;
				}
			}
			check.SafeUpdateStat();
		}

		public virtual void ResetApply(Check check)
		{
			// Zeroes the bonus fields on every line and the card's AmountTemp, then refreshes the
			// check statistics.
			var lines = check.Lines.OrderByDescending(x => x.RetailCost);
			foreach (var line in lines) {
				line.BonusAmountInCurrency = 0;
				line.BonusAmountInPoints = 0;
				check.BonusCard.AmountTemp = 0;
			}
			check.SafeUpdateStat();
		}

		public static BonusCard Find(IStatelessSession session, string number)
		{
			// Exact barcode match that skips hidden cards. The rows are listed before
			// FirstOrDefault is taken, and null is returned when no card matches.
			var card = session.Query<BonusCard>()
				.Where(x => x.Barcode == number && !x.Hidden)
				.Fetch(x => x.Details)
				.Fetch(x => x.DiscountType)
				.ToList()
				.FirstOrDefault();
			if (card != null) {
				// Reloads the discount type with its lines and their products, which Apply reads.
				// An inactive or missing type makes the lookup throw instead of returning the
				// card.
				var discountType = session.Query<DiscountType>().Where(x => x.Id == card.DiscountType.Id && x.IsActive)
					.FetchMany(x => x.Lines).ThenFetch(x => x.Product).ToList().FirstOrDefault();
				if (discountType == null)
					throw new EndUserException("Не найдена настройка условий начисления бонусов (скидка), соответствующая данной бонусной карте");
				card.DiscountType = discountType;
			}
			return card;
		}

		public static List<BonusCard> GetByBarcodeOrPhone(IStatelessSession session, string number)
		{
			// Substring search on barcode or phone that skips hidden cards and cards without an
			// active discount type. It eager-loads the same graph as Find and returns an empty
			// list when nothing matches.
			return session.Query<BonusCard>()
				.Where(x => !x.Hidden)
				.Where(x => x.Barcode.Contains(number) || x.Phone != null && x.Phone.Contains(number))
				.Where(x => x.DiscountType != null && x.DiscountType.IsActive)
				.Fetch(x => x.Details)
				.Fetch(x => x.DiscountType)
				.ThenFetchMany(x => x.Lines)
				.ThenFetch(x => x.Product)
				.ToList();
		}
	}

	public class BonusCardDetail : BaseNotify
	{
		public BonusCardDetail()
		{
		}

		/// <summary>
		/// Builds one history row for a write-off or accrual that Save posts.
		/// </summary>
		public BonusCardDetail(BonusCard card, Check check, BonusCardOperation operation, decimal amount)
		{
			Check = check;
			Operation = operation;
			BonusCard = card;
			Amount = amount;
			// For a write-off, CheckSum holds the currency value of the spent points; for an
			// accrual, it holds the check sum.
			CheckSum = operation == BonusCardOperation.WriteOff ? check.BonusAmountInCurrency : check.Sum;
			Date = SystemTime2.Now();
			// Only accruals expire, and only when BonusValidDays is positive; for example, 30 days
			// sets ValidDate 30 days after Date.
			if (operation == BonusCardOperation.Accural && card.DiscountType.BonusValidDays > 0)
				ValidDate = Date.AddDays(card.DiscountType.BonusValidDays);
		}

		public virtual Guid Id { get; set; }
		public virtual DateTime Date { get; set; }
		public virtual BonusCard BonusCard { get; set; }
		public virtual DateTime? ValidDate { get; set; }
		public virtual BonusCardOperation Operation { get; set; }
		public virtual Check Check { get; set; }
		public virtual decimal Amount { get; set; }
		public virtual decimal CheckSum { get; set; }

		/// <summary>
		/// Both properties return an empty string when the check or its address is missing.
		/// </summary>
		public virtual string AddressName => Check?.Address?.Name ?? "";
		public virtual string CheckNumber => Check?.NumberDoc ?? "";
	}
}
