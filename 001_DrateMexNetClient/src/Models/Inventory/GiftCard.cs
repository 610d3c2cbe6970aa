using System;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A gift certificate or card of a group; the checks that sold it and paid with it are
	/// linked to it.
	/// </summary>
	public class GiftCard : BaseSync
	{
		public virtual Guid Id { get; set; }
		public virtual GiftCardsGroup GiftCardsGroup { get; set; }
		public virtual string Barcode { get; set; }
		public virtual Check CheckSale { get; set; }
		public virtual Check CheckPayment { get; set; }
	}

	/// <summary>
	/// A group (issue) of gift cards with one nominal. It is edited while Opened; posting closes
	/// it for sale. Its cards go with it when it is deleted.
	/// </summary>
	public class GiftCardsGroup : BaseSync
	{
		public GiftCardsGroup()
		{
		}

		public GiftCardsGroup(string name)
		{
			Name = name;
			Status = DocStatus.Opened;
			IsNew = true;
		}

		public virtual Guid Id { get; set; }
		public virtual string Name { get; set; }
		public virtual DocStatus Status { get; set; }
		public virtual decimal Nominal { get; set; }
		// The card number is sold as the line's barcode, else as its serial number.
		public virtual bool UseBarcode { get; set; }
		// The addresses where the group's cards are sold (GiftCardsGroupAddresses).
		public virtual System.Collections.Generic.IList<Address> Addresses { get; set; } = new System.Collections.Generic.List<Address>();

		public virtual void Post(ISession session)
		{
			if (Status != DocStatus.Opened)
				throw new EndUserException("Группа сертификатов/карт уже проведена.");
			Status = DocStatus.Closed;
			IsNew = true;
			session.Update(this);
		}

		public virtual void Delete(ISession session)
		{
			if (Status != DocStatus.Opened)
				throw new EndUserException("Проведенную группу сертификатов/карт удалить нельзя.");
			session.Query<GiftCard>().Where(x => x.GiftCardsGroup.Id == Id).Delete();
			session.Delete(this);
		}
	}
}
