using Common.NHibernate;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A pharmacy address of the company; Available marks the ones this workstation serves.
	/// </summary>
	public class Address
	{
		public Address()
		{
		}

		public Address(uint id, string name)
		{
			Id = id;
			Name = name;
		}

		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		// The name with its details, as printed on documents.
		public virtual string NameExt { get; set; }
		// Identifier of the address in the marking system.
		public virtual string HonestSignId { get; set; }
		public virtual bool Available { get; set; }
		// The pharmacy's code, put before the name by the report of goods without movement.
		[SnakeCase]
		public virtual string PharmCode { get; set; }

		public override string ToString() => Name;
	}
}
