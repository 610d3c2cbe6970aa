/*
 * Keeps the last number handed out for each document type. The constructor and Refresh fill every
 * number the same way: each is the highest Number among documents of that type whose UserId is the
 * given workstation's id, or 0 when there are none. Both pass their ten values through Set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// The last number handed out for each document type (one row). A new row starts from the
	/// highest numbers the workstation already used, so numbering goes on where it stopped.
	/// </summary>
	public class NumberGenerator
	{
		public NumberGenerator()
		{
		}

		public NumberGenerator(IStatelessSession session, App app)
		{
			// The cast to uint? lets Max return null for a workstation with no documents of that
			// type, so ?? 0 applies. For example, checks numbered 5 and 12 give CheckNumber 12.
			uint Max<T>() where T : BaseDoc
				=> session.Query<T>().Where(x => x.UserId == app.Id).Max(x => (uint?)x.Number) ?? 0;
			Set(Max<WriteoffDoc>(), Max<Check>(), Max<DisplacementDoc>(), Max<InventoryDoc>(), Max<ReassessmentDoc>(),
				Max<ReturnDoc>(), Max<UnpackingDoc>(), Max<Inventory2Doc>(), Max<ShippingDoc>(), Max<QuarantineDoc>());
		}

		public virtual Guid Id { get; set; }
		public virtual uint WriteOffNumber { get; set; }
		public virtual uint CheckNumber { get; set; }
		public virtual uint DisplacementNumber { get; set; }
		public virtual uint InventoryNumber { get; set; }
		public virtual uint ReassessmentNumber { get; set; }
		public virtual uint ReturnNumber { get; set; }
		public virtual uint UnpackingNumber { get; set; }
		public virtual uint Inventory2Number { get; set; }
		public virtual uint ShippingNumber { get; set; }
		public virtual uint QuarantineNumber { get; set; }

		/// <summary>
		/// Arguments map to properties by position, and both callers pass the types in this order.
		/// Reordering them would swap numbers between document types.
		/// </summary>
		private void Set(uint writeOff, uint check, uint displacement, uint inventory, uint reassessment,
			uint @return, uint unpacking, uint inventory2, uint shipping, uint quarantine)
		{
			WriteOffNumber = writeOff;
			CheckNumber = check;
			DisplacementNumber = displacement;
			InventoryNumber = inventory;
			ReassessmentNumber = reassessment;
			ReturnNumber = @return;
			UnpackingNumber = unpacking;
			Inventory2Number = inventory2;
			ShippingNumber = shipping;
			QuarantineNumber = quarantine;
		}

		/// <summary>
		/// Refresh overwrites the stored values with the current maxima, so a number can also go
		/// down.
		/// </summary>
		public virtual async Task Refresh(ISessionAsync session, App app)
		{
			async Task<uint> Max<T>() where T : BaseDoc
				=> await session.Query<T>().Where(x => x.UserId == app.Id).Max(x => (uint?)x.Number) ?? 0;
			Set(await Max<WriteoffDoc>(), await Max<Check>(), await Max<DisplacementDoc>(), await Max<InventoryDoc>(),
				await Max<ReassessmentDoc>(), await Max<ReturnDoc>(), await Max<UnpackingDoc>(), await Max<Inventory2Doc>(),
				await Max<ShippingDoc>(), await Max<QuarantineDoc>());
		}
	}
}
