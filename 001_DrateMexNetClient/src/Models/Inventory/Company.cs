/*
 * Counterparty record holding requisites and bank details, persisted through an NHibernate
 * session. The indexer reports per-field messages for the UI. ValidInnAndKpp throws
 * EndUserException for the same Inn rules and also demands a KPP from legal entities. Save inserts
 * or updates by Id, Delete hides and then saves, and GetDependenceDocs lists visible documents
 * that still refer to this company.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Caliburn.Micro;
	using Helpers;
	using NHibernate;
	using Common.NHibernate;
	using Common.Tools;

	public class Company : BaseSync, IDataErrorInfo2
	{
		public Company()
		{
		}

		public Company(string name, string inn, string address, string orgFullName)
		{
			this.Name = name;
			this.FullName = name;
			this.Inn = inn;
			this.Address = address;
			this.OrgFullName = orgFullName;
		}

		/// <summary>
		/// Name, Inn and address come through the four-argument constructor, which also copies the
		/// name into FullName; the rest copies KPP, bank, director and accountant fields.
		/// </summary>
		public Company(WaybillSettings waybillSettings, string orgFullName) : this(waybillSettings.Name, waybillSettings.Inn,
			waybillSettings.Address, orgFullName)
		{
			this.OrgAddress = waybillSettings.OrgAddress;
			this.Kpp = waybillSettings.Kpp;
			this.Bank = waybillSettings.Bank;
			this.BankBik = waybillSettings.Bik;
			this.BankLoroAccount = waybillSettings.KorrAccount;
			this.BankAccount = waybillSettings.Account;
			this.Director = waybillSettings.Director;
			this.Accountant = waybillSettings.Accountant;
		}

		/// <summary>
		/// Each mask property builds a new Regex on every read. Ten digits mark a legal entity and
		/// twelve an individual, so an Inn of any other length matches neither. The KPP mask takes
		/// nine digits whose first two are not both zero: 770101001 passes, 001234567 fails.
		/// </summary>
		public static Regex LegalEntityInnMask => new Regex("^\\d{10}$");

		//1-ый и 2-ой знаки: код налогового органа по месту постановки организации на учет;
		//3-ий и 4-ый знаки: код налогового органа по месту постановки организации на учет в налоговом органе;
		//5-ый, 6-ой, 7-ой, 8-ой и 9-ый знаки: порядковый номер постановки организации на учет в налоговом органе.
		public static Regex LegalEntityKppMask => new Regex("^([0-9]{1}[1-9]{1}|[1-9]{1}[0-9]{1})[0-9]{7}$");

		public static Regex IndividualPersonInnMask => new Regex("^\\d{12}$");

		public virtual Guid Id { get; set; }
		public virtual string Name { get; set; }
		public virtual string FullName { get; set; }
		public virtual string Inn { get; set; }

		/// <summary>
		/// Regex.IsMatch throws on a null input, so this needs Inn set; the callers below check
		/// emptiness first.
		/// </summary>
		[Ignore]
		public virtual bool IsLegalEntity => LegalEntityInnMask.IsMatch(this.Inn);

		[Ignore]
		public virtual bool IsIndividualPerson => IndividualPersonInnMask.IsMatch(this.Inn);

		public virtual string Okpo { get; set; }
		public virtual string Kpp { get; set; }
		public virtual string Okonh { get; set; }
		public virtual string Ogrn { get; set; }
		public virtual string Address { get; set; }
		public virtual string OrgName { get; set; }
		public virtual string OrgFullName { get; set; }
		public virtual string OrgAddress { get; set; }
		public virtual string Phone { get; set; }
		public virtual string Email { get; set; }
		public virtual string Bank { get; set; }
		public virtual string BankAccount { get; set; }
		public virtual string BankAddress { get; set; }
		public virtual string BankBik { get; set; }
		public virtual string BankLoroAccount { get; set; }
		public virtual string Director { get; set; }
		public virtual string DirectorPOA { get; set; }
		public virtual string Accountant { get; set; }
		public virtual string AccountantPOA { get; set; }
		public virtual string DisplayName => Name;
		[SnakeCase]
		public virtual string ShipperId { get; set; }
		[SnakeCase]
		public virtual bool WriteoffSgtin { get; set; }

		public virtual string this[string columnName]
		{
			get
			{
				// For Inn the blank check returns first, so the mask check after it never sees a
				// null Inn. KPP is checked only when filled in.
				if (columnName == nameof(Name) && String.IsNullOrWhiteSpace(this.Name))
					return "Поле 'Контрагент' должно быть заполнено";
				if (columnName == nameof(Inn) && String.IsNullOrWhiteSpace(this.Inn))
					return "Поле 'ИНН' должно быть заполнено";
				if (columnName == nameof(Inn) && !IsIndividualPerson && !IsLegalEntity)
					return "Указан некорректный 'ИНН'!\nДля Юридических лиц, ИНН должен быть длинной 10 знаков, для ИП или физических лиц - 12 знаков";
				if (columnName == nameof(Kpp) && !string.IsNullOrEmpty(this.Kpp) && !LegalEntityKppMask.IsMatch(this.Kpp))
					return "Указан некорректный 'КПП'";
				if (columnName == nameof(Address) && String.IsNullOrWhiteSpace(this.Address))
					return "Поле 'Адрес' должно быть заполнено";
				if (columnName == nameof(OrgFullName) && String.IsNullOrWhiteSpace(this.OrgFullName))
					return "Поле 'Юр.лицо (полное наименование)' должно быть заполнено";
				return null;
			}
		}

		public virtual string Error { get; }

		public virtual string[] FieldsForValidate => new[] { nameof(Name), nameof(Inn), nameof(Address), nameof(OrgFullName), nameof(Kpp) };

		public virtual void Save(ISession session)
		{
			// IsNew is set on every call, for updates as well as inserts; an empty Id selects
			// insert, any other Id update.
			this.IsNew = true;
			if (Id == Guid.Empty)
				session.Save(this);
			else
				session.Update(this);
		}

		public virtual void Delete(ISession session)
		{
			// The row is not removed: after Hide it is saved again, and the queries here skip rows
			// with Hidden set.
			this.Hide();
			this.Save(session);
		}

		public virtual void ValidInnAndKpp()
		{
			// Throws on the first broken rule; a twelve-digit Inn passes with no KPP check, while
			// a ten-digit one also needs a valid KPP.
			if (string.IsNullOrEmpty(this.Inn))
				throw new EndUserException($"Для контрагента '{this.Name}' должно быть указано ИНН.");

			if (!IsLegalEntity && !IsIndividualPerson)
				throw new EndUserException($"Для контрагента '{this.Name}' указан некорректный ИНН.");

			if (IsLegalEntity)
			{
				if (string.IsNullOrEmpty(this.Kpp))
					throw new EndUserException($"Для юридического лица '{this.Name}' должно быть указано КПП.");

				if (!LegalEntityKppMask.IsMatch(this.Kpp))
					throw new EndUserException($"Для юридического лица '{this.Name}' указан некорректный КПП.");
			}
		}

		public virtual string GetDependenceDocs(IStatelessSession session)
		{
			// Shipping documents are cast to BaseDoc so that return documents and waybills
			// referring to this Id can be appended to one list. Each entry reads as quoted name,
			// number and short date, joined with a comma and space.
			var docs = session.Query<ShippingDoc>()
				.Where(x => x.Hidden == false && x.ShipTo != null && x.ShipTo.Id == Id)
				.ToList()
				.Cast<BaseDoc>()
				.ToList();
			docs.AddRange(session.Query<ReturnDoc>().Where(x => x.Hidden == false && x.Company != null && x.Company.Id == Id).ToList());
			docs.AddRange(session.Query<Waybill>().Where(x => x.Hidden == false && x.UserSupplierId == Id).ToList());
			return docs.Select(doc => String.Format("\"{0}\" №{1} от {2:d}", doc.DisplayName, doc.NumberDoc, doc.Date)).Implode(", ");
		}
	}
}
