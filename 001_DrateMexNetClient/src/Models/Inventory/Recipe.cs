/*
 * An NHibernate-mapped entity that validates itself column by column and persists itself through a
 * session. Validation is by column name, and saving chooses insert or update from the Id.
 */
using System;
using Common.NHibernate;
using System.ComponentModel.DataAnnotations;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class Recipe : BaseSync, IDataErrorInfo2
	{
		public virtual Guid Id { get; set; }
		public virtual decimal DiscountValue { get; set; }
		public virtual string RecipeSeries { get; set; }
		public virtual string RecipeNumber { get; set; }
		public virtual string PolicyNumber { get; set; }
		public virtual string GuaranteeNumber { get; set; }
		public virtual Guid InsuranceCompany { get; set; }
		public virtual string Patient { get; set; }
		public virtual DateTime RecipeDate { get; set; }
		public virtual decimal Sum { get; set; }
		[SnakeCase]
		public virtual Guid CheckId { get; set; }
		[Ignore]
		public virtual bool IsSawed { get; set; }

		public Recipe()
		{
		}

		/// <summary>
		/// Names the only two columns the indexer below checks.
		/// </summary>
		public virtual string[] FieldsForValidate => new[] { "RecipeNumber", "Patient" };

		public virtual string Error { get; }

		/// <summary>
		/// Returns a message when the named column is blank or whitespace. Returns null when it is
		/// filled or the column is not checked.
		/// </summary>
		public virtual string this[string columnName]
		{
			get
			{
				if (columnName == "RecipeNumber" && string.IsNullOrWhiteSpace(RecipeNumber))
					return "Поле 'Номер рецепта' должно быть заполнено";
				if (columnName == "Patient" && string.IsNullOrWhiteSpace(Patient))
					return "Поле 'Пациент' должно быть заполнено";
				return null;
			}
		}

		public virtual void Save(ISession session)
		{
			// Set on both the insert and the update path.
			IsNew = true;
			// An empty Guid means no Id has been assigned yet, so the record is inserted.
			// Otherwise the existing row is updated.
			if (Id == Guid.Empty)
				session.Save(this);
			else
				session.Update(this);
		}
	}
}
