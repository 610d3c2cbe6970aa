/*
 * Counterparty entity holding company, legal entity, bank and signatory details, with format
 * checks on INN and KPP. The INN decides the kind: ten digits makes IsLegalEntity true, twelve
 * makes IsIndividualPerson true, and any other value makes neither true. The column indexer
 * reports field errors as messages, while ValidInnAndKpp throws EndUserException on the same
 * rules. GetDependenceDocs gathers visible documents that reference this company by Id into one
 * display string.
 */
#nullable enable

using System;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using System.Linq;
using System.Text.RegularExpressions;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class InsuranceCompany : BaseSync, IDataErrorInfo2
	{
		public InsuranceCompany()
		{
		}

		/// <summary>
		/// Each access builds a new Regex. The KPP pattern needs nine digits whose first two are
		/// not both zero: 771001001 matches, 001001001 does not.
		/// </summary>
		static public Regex LegalEntityInnMask => new Regex(@"^\d{10}$");
		static public Regex LegalEntityKppMask => new Regex(@"^([0-9]{1}[1-9]{1}|[1-9]{1}[0-9]{1})[0-9]{7}$");
		static public Regex IndividualPersonInnMask => new Regex(@"^\d{12}$");

		//Компания
		public virtual Guid Id { get; set; }
		public virtual string? Name { get; set; }
		public virtual string? FullName { get; set; }
		public virtual string? Inn { get; set; }
		[Common.NHibernate.Ignore]
		public virtual bool IsLegalEntity => LegalEntityInnMask.IsMatch(Inn ?? "");
		[Common.NHibernate.Ignore]
		public virtual bool IsIndividualPerson => IndividualPersonInnMask.IsMatch(Inn ?? "");
		public virtual string? Okpo { get; set; }
		public virtual string? Kpp { get; set; }
		public virtual string? Okonh { get; set; }
		public virtual string? Ogrn { get; set; }
		public virtual string? Address { get; set; }
		//Юр. лицо
		public virtual string? OrgName { get; set; }
		public virtual string? OrgFullName { get; set; }
		public virtual string? OrgAddress { get; set; }
		public virtual string? Phone { get; set; }
		public virtual string? Email { get; set; }
		//Банк
		public virtual string? Bank { get; set; }
		public virtual string? BankAccount { get; set; }
		public virtual string? BankAddress { get; set; }
		public virtual string? BankBik { get; set; }
		public virtual string? BankLoroAccount { get; set; }
		//Подписи
		public virtual string? Director { get; set; }
		public virtual string? DirectorPOA { get; set; }
		public virtual string? Accountant { get; set; }
		public virtual string? AccountantPOA { get; set; }

		public virtual string? DisplayName => Name;

		public virtual string? this[string columnName] {
			get {
				if (columnName == nameof(Name) && string.IsNullOrWhiteSpace(Name))
					return "Поле 'Контрагент' должно быть заполнено";
				if (columnName == nameof(FullName) && string.IsNullOrWhiteSpace(FullName))
					return "Поле 'Полное наименование' должно быть заполнено";
				if (columnName == nameof(Inn) && string.IsNullOrWhiteSpace(Inn))
					return "Поле 'ИНН' должно быть заполнено";
				// Reached only when Inn is non-blank, since the blank check above returns first;
				// an 11-digit value gets this message.
				if (columnName == nameof(Inn) && !IsIndividualPerson && !IsLegalEntity)
					return "Указан некорректный 'ИНН'!\nДля Юридических лиц, ИНН должен быть длинной 10 знаков, для ИП или физических лиц - 12 знаков";
				// An empty KPP passes here; only a filled-in value must match the mask.
				if (columnName == nameof(Kpp) && !string.IsNullOrEmpty(Kpp) && !LegalEntityKppMask.IsMatch(Kpp))
					return "Указан некорректный 'КПП'";
				if (columnName == nameof(Address) && string.IsNullOrWhiteSpace(Address))
					return "Поле 'Адрес' должно быть заполнено";
				if (columnName == nameof(OrgFullName) && string.IsNullOrWhiteSpace(OrgFullName))
					return "Поле 'Юр.лицо (полное наименование)' должно быть заполнено";
				return null;
			}
		}

		public virtual string? Error { get; }

		public virtual string[] FieldsForValidate => new[] { nameof(Name), nameof(FullName), nameof(Inn), nameof(Address), nameof(OrgFullName), nameof(Kpp) };

		public virtual void Save(ISession session)
		{
			IsNew = true;
			if (Id == Guid.Empty) {
				session.Save(this);
			} else {
				session.Update(this);
			}
		}

		public virtual void Delete(ISession session)
		{
			Hide();
			Save(session);
		}

		/// <summary>
		/// Throws on the first rule that fails: a missing INN, then an INN of neither length, then,
		/// for a ten-digit INN only, a missing KPP or one that does not match Company's mask.
		/// Twelve-digit INNs skip the KPP checks.
		/// </summary>
		public virtual void ValidInnAndKpp()
		{
			//Проверим корректность ИНН
			if (string.IsNullOrEmpty(Inn)) {
				throw new EndUserException($"Для контрагента '{Name}' должно быть указано ИНН.");
			}
			if (!IsLegalEntity && !IsIndividualPerson) {
				throw new EndUserException($"Для контрагента '{Name}' указан некорректный ИНН.");
			}

			if (IsLegalEntity) {
				//Если это юр. лицо, то должен быть корректный КПП
				if (string.IsNullOrEmpty(Kpp)) {
					throw new EndUserException($"Для юридического лица '{Name}' должно быть указано КПП.");
				}
				if (!Company.LegalEntityKppMask.IsMatch(Kpp)) {
					throw new EndUserException($"Для юридического лица '{Name}' указан некорректный КПП.");
				}
			}
		}

		/// <summary>
		/// Collects non-hidden shipping documents whose ShipTo is this company, returns whose
		/// Company is this company, and waybills whose UserSupplierId equals this Id. It joins them
		/// as quoted name, number and short date, separated by commas.
		/// </summary>
		public virtual string GetDependenceDocs(IStatelessSession session)
		{
			//+ Документы на отгрузку
			var refsShip = session.Query<ShippingDoc>()
				.Where(x => !x.Hidden && x.ShipTo != null && x.ShipTo.Id == Id).ToList<BaseDoc>();

			//+ Документы возвраты
			var refsReturn = session.Query<ReturnDoc>()
				.Where(x => !x.Hidden && x.Company != null && x.Company.Id == Id).ToList();

			//+ Документы накладные
			var refsNakl = session.Query<Waybill>()
				.Where(x => !x.Hidden && x.UserSupplierId == Id).ToList();

			// refsShip was built as a List<BaseDoc>, so the return documents and waybills can be
			// appended to it.
			refsShip.AddRange(refsReturn);
			refsShip.AddRange(refsNakl);
			return refsShip.Select(doc => $"\"{doc.DisplayName}\" №{doc.NumberDoc} от {doc.Date:d}").Implode(", ");
		}
	}
}
