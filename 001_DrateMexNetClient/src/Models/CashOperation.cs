/*
 * Models a cashier and a cash operation that is persisted through an NHibernate session.
 * Withdrawal and Deposit each build an operation stamped with the current time and the login's id
 * and name, flag it as new, save it in the caller's session and return it.
 */
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using System;

namespace DrateMex.Net.Client.Models
{
	public class Cashier
	{
		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual string Identity { get; set; }
		/// <summary>
		/// Joins name and identity, so Name "A" and Identity "7" give "A (7)".
		/// </summary>
		public virtual string DisplayName => $"{Name} ({Identity})";
	}

	public class CashOperation : BaseSync
	{
		public CashOperation()
		{ }

		public virtual Guid Id { get; set; }
		public virtual DateTime Date { get; set; }
		public virtual Address Address { get; set; }
		public virtual uint LoginId { get; set; }
		public virtual string Clerk { get; set; }
		public virtual CashOperationType Type { get; set; }
		public virtual decimal Amount { get; set; }
		public static CashOperation Withdrawal(ISession session, Login login, Address address, decimal amount)
		{
			var op = new CashOperation {
				Address = address,
				LoginId = login.Id,
				Clerk = login?.Name,
				Type = CashOperationType.Withdrawal,
				Date = SystemTime2.Now(),
				Amount = amount,
				IsNew = true,
			};
			session.Save(op);
			return op;
		}

		public static CashOperation Deposit(ISession session, Login login, Address address, decimal amount)
		{
			// Deposits store the amount negated, so a deposit of 100 is saved as -100, while a
			// withdrawal of 100 stays 100.
			var op = new CashOperation {
				Address = address,
				LoginId = login.Id,
				Clerk = login?.Name,
				Type = CashOperationType.Deposite,
				Date = SystemTime2.Now(),
				Amount = -amount,
				IsNew = true,
			};
			session.Save(op);
			return op;
		}
	}
}
