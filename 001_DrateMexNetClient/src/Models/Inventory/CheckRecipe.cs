/*
 * Holds a prescription's series, number and date for a check, and optionally for one of its lines,
 * saved through an NHibernate session.
 */
using System;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Contract;
using Common.NHibernate;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class CheckRecipe
	{
		public CheckRecipe()
		{
		}

		public virtual Guid Id { get; set; }

		public virtual Guid CheckGuidId { get; set; }

		public virtual Guid? CheckLineGuidId { get; set; }

		/// <summary>
		/// Series and Number default to empty strings rather than null.
		/// </summary>
		public virtual string Series { get; set; } = string.Empty;

		public virtual string Number { get; set; } = string.Empty;

		public virtual DateTime Date { get; set; }

		public virtual bool IsNew { get; set; }

		[Ignore]
		public virtual bool IsSawed { get; set; }

		/// <summary>
		/// Hands the entity to the given session's Save; flushing and transaction handling are left
		/// to the caller.
		/// </summary>
		public virtual void Save(ISession session)
		{
			session.Save(this);
		}
	}
}
