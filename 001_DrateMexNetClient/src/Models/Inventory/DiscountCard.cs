/*
 * Customer discount card that accumulates purchase totals and takes its effective discount from
 * its DiscountType. That is either the type's fixed value or, for the cumulative algorithm, the
 * best range Amount has reached. Setting DiscountType or calling UpdateDiscountValue recomputes
 * PersonalDiscount and notifies RealDiscount. Find and GetByBarcodeOrPhone load cards with the
 * type's ranges and lines eagerly fetched.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using Helpers;
	using NHibernate;
	using NHibernate.Linq;
	using System.Collections.Generic;
	using System.Linq;
	using Common.NHibernate;
	using Common.Tools;
	using log4net;
	using log4net.Core;

	public class DiscountCard : BaseSync, IDataErrorInfo2, IDiscountCard
	{
		DiscountType _discountType;
		public DiscountCard()
		{
		}

		public DiscountCard(Address address)
		{
			IsNew = true;
			IssueDate = SystemTime2.Now();
			Address = address;
			Subscribed = true;
		}

		/// <summary>
		/// Assigning DiscountType here already runs the personal discount recalculation, against
		/// the still-zero Amount.
		/// </summary>
		public DiscountCard(DiscountType discountType, Address address, string barcode, string person) : this()
		{
			IsNew = true;
			IssueDate = SystemTime2.Now();
			DiscountType = discountType;
			Address = address;
			Barcode = barcode;
			Person = person;
		}

		public virtual Guid Id { get; set; }
		public virtual DiscountType DiscountType
		{
			get => _discountType;
			set
			{
				_discountType = value;
				UpdatePersonalDiscount();
			}
		}

		public virtual string Barcode { get; set; }
		public virtual string Person { get; set; }
		public virtual DateTime IssueDate { get; set; }
		public virtual DateTime? ValidDate { get; set; }
		public virtual decimal PersonalDiscount { get; set; }
		public virtual decimal Amount { get; set; }
		public virtual decimal DiscountAmount { get; set; }
		public virtual Address Address { get; set; }
		public virtual string Note { get; set; }
		public virtual bool Subscribed { get; set; }
		public virtual string Phone { get; set; }
		public virtual string Email { get; set; }

		public virtual string AddressName => this.Address?.Name ?? "";
		public virtual decimal PaidAmount => Amount - DiscountAmount;
		/// <summary>
		/// Both pass-throughs need DiscountType set; only RealDiscount handles null.
		/// </summary>
		public virtual decimal CardDiscount => this.DiscountType.DiscountValue;
		public virtual decimal CardDiscountVitallyImportan => this.DiscountType.DiscountValueVitallyImportant;

		public virtual decimal RealDiscount
		{
			get
			{
				if (this.DiscountType == null)
					return 0;
				return this.DiscountType.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative
					? PersonalDiscount
					: this.DiscountType.DiscountValue;
			}
		}

		public virtual bool IsValid
		{
			get
			{
				if (!ValidDate.HasValue)
					return true;
				// ValidDate covers its whole day: with ValidDate at midnight of day D, the card
				// stays valid until midnight ending day D.
				if (ValidDate.Value.AddDays(1) > SystemTime2.Now())
					return true;
				return false;
			}
		}

		public virtual string[] FieldsForValidate =>
			new[] { nameof(DiscountType), nameof(Barcode), nameof(Person), nameof(Phone) };

		public virtual string Error { get; }

		public virtual string this[string columnName]
		{
			get
			{
				if (columnName == nameof(DiscountType) && this.DiscountType == null)
					return "Не указан вид скидки";
				if (columnName == nameof(Barcode) && string.IsNullOrEmpty(Barcode))
					return "Поле 'Номер карты' должно быть заполнено";
				// Reached only with a non-empty Barcode, since the empty case returned above.
				if (columnName == nameof(Barcode) && Barcode.Any(x => !Char.IsDigit(x)))
					return "Поле 'Номер карты' может содержать только цифры";
				if (columnName == nameof(Person) && String.IsNullOrEmpty(Person))
					return "Поле 'ФИО покупателя' должно быть заполнено";
				// Phone is optional; when filled in, Util.ValidatePhone's result is returned as
				// the message.
				if (columnName == nameof(Phone) && !String.IsNullOrEmpty(Phone))
					return Util.ValidatePhone(Phone, "Мобильный телефон");
				return null;
			}
		}

		public override bool Equals(object obj)
		{
			var card = obj as DiscountCard;
			if (card == null)
				return false;
			// Two unsaved cards fall back to base.Equals; otherwise Ids decide, so an unsaved card
			// never equals a saved one.
			if (Id == Guid.Empty && card.Id == Guid.Empty)
				return base.Equals(obj);
			return Id == card.Id;
		}

		public override int GetHashCode()
		{
			// Mirrors Equals: an empty Id uses the base hash.
			if (Id == Guid.Empty)
				return base.GetHashCode();
			return Id.GetHashCode();
		}

		public virtual void UpdateDiscountValue(decimal retailSum, decimal discountSum)
		{
			// Adds a sale's retail and discount sums to the running totals and sets IsNew before
			// recomputing.
			Amount += retailSum;
			DiscountAmount += discountSum;
			IsNew = true;
			UpdatePersonalDiscount();
		}

		protected virtual void UpdatePersonalDiscount()
		{
			PersonalDiscount = 0;
			if (DiscountType?.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative) {
				// Takes the highest RangeDiscount among ranges whose lower bound Amount has
				// reached; Less is not consulted. Example: ranges from 0 at 3 and from 1000 at 5
				// with Amount 1100 give 5.
				var newDiscount = DiscountType.Ranges.Where(x => x.GreaterOrEqual <= Amount)
					.OrderByDescending(x => x.RangeDiscount)
					.FirstOrDefault();
				if (newDiscount != null)
					PersonalDiscount = Math.Max(newDiscount.RangeDiscount, PersonalDiscount);
			}
			OnPropertyChanged(nameof(RealDiscount));
		}

		public static DiscountCard Find(IStatelessSession session, string number)
		{
			// Exact barcode match among visible cards. The discount type is then re-read to
			// require it active, throwing EndUserException otherwise; null comes back when no card
			// matches.
			var card = session.Query<DiscountCard>()
				.Where(x => x.Barcode == number && !x.Hidden)
				.Fetch(x => x.DiscountType)
				.ThenFetchMany(x => x.Ranges)
				.Fetch(x => x.DiscountType).ThenFetchMany(x => x.Lines).ThenFetch(x => x.Product)
				.ToList()
				.FirstOrDefault();

			if (card != null) {
				var discountType = session.Query<DiscountType>()
					.FirstOrDefault(x => x.Id == card.DiscountType.Id
					                     && x.IsActive);

				if (discountType == null) {
					throw new EndUserException("Не найдена скидка, соответствующая данной дисконтной карте");
				}
			}
			return card;
		}

		public static List<DiscountCard> GetByBarcodeOrPhone(IStatelessSession session, string number)
		{
			// Substring match on barcode or phone, limited to cards whose discount type is active.
			return session.Query<DiscountCard>()
				.Where(x => !x.Hidden)
				.Where(x => x.Barcode.Contains(number) || (x.Phone != null && x.Phone.Contains(number)))
				.Where(x => x.DiscountType != null && x.DiscountType.IsActive)
				.Fetch(x => x.DiscountType)
				.ThenFetchMany(x => x.Ranges)
				.Fetch(x => x.DiscountType).ThenFetchMany(x => x.Lines).ThenFetch(x => x.Product)
				.ToList();
		}
	}
}
