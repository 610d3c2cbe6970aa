/*
 * Supplier entity whose constructors fill names from a plain string or a Company, and whose Inn
 * and Kpp setters check values against Company masks before storing them.
 */
using System.ComponentModel;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models
{
	public class Supplier : BaseNotify
	{
		private string _inn;
		private string _kpp;

		public Supplier()
		{
		}

		public Supplier(string name)
		{
			Name = name;
			FullName = name;
			IsCustom = true;
		}

		public Supplier(Company company)
		{
			Company = company;
			IsCustom = true;
			Name = company.Name;
			// Falls back to the short name when the company has no full name.
			FullName = !string.IsNullOrEmpty(company.FullName)
				? company.FullName
				: company.Name;
		}

		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual string FullName { get; set; }
		public virtual string Address { get; set; }

		public virtual string VendorId { get; set; }

		[Ignore]
		public virtual Company Company { get; set; }

		[Ignore]
		public virtual bool IsCustom { get; set; }

		public virtual string DisplayName => FullName;

		public virtual string Inn
		{
			get => _inn;
			set
			{
				// Null or empty is accepted as is; otherwise the value must match the legal-entity
				// or individual-person mask, or the exception leaves the old value in place.
				if (!string.IsNullOrEmpty(value)
					&& !Company.LegalEntityInnMask.IsMatch(value)
					&& !Company.IndividualPersonInnMask.IsMatch(value))
				{
					throw new EndUserException("Указан некорректный ИНН");
				}
				OnPropertyChanged(ref _inn, value);
			}
		}

		public virtual string Kpp
		{
			get => _kpp;
			set
			{
				// Only the legal-entity mask applies to Kpp.
				if (!string.IsNullOrEmpty(value) && !Company.LegalEntityKppMask.IsMatch(value))
				{
					throw new EndUserException("Указан некорректный КПП");
				}
				OnPropertyChanged(ref _kpp, value);
			}
		}

		[SnakeCase]
		public virtual string ShipperId { get; set; }
	}
}
