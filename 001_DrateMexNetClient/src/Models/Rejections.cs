/*
 * Holds a rejection document as a SimpleDoc subtype with extra reference, date and count fields,
 * whose string fields start empty rather than null. Saving goes through an asynchronous session
 * supplied by the caller.
 */
using System;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;
using NHibernate;
using NHibernate.Linq;
using DrateMex.Net.Client.Models.Results;
using Common.Tools;

namespace DrateMex.Net.Client.Models
{
	public partial class Rejections : SimpleDoc
	{
		public Rejections() { }

		public virtual Guid GuidId { get; set; }

		public virtual int SgtinCount { get; set; }

		public virtual string Inn { get; set; } = string.Empty;

		public virtual string Gtin { get; set; } = string.Empty;

		public virtual string batch { get; set; } = string.Empty;

		public virtual DateTime HaltDocDate { get; set; }

		public virtual string HaltDocNum { get; set; } = string.Empty;

		public virtual DateTime HaltDate { get; set; }

		public virtual DateTime OpDate { get; set; }

		public virtual int HaltType { get; set; }

		public virtual string HaltId { get; set; } = string.Empty;

		public virtual DateTime RegDate { get; set; }

		public virtual string RegNum { get; set; } = string.Empty;

		[IgnoreAttribute]
		public override string DisplayName { get; } = string.Empty;

		public override Address Address { get; set; }
		/// <summary>
		/// Fixed to false, so this document never reports itself as not posted, whatever its other
		/// fields hold.
		/// </summary>
		public override bool IsNotPosted => false;

		/// <summary>
		/// Only forwards this instance to sessionAsync.Save and awaits it, adding no checks or
		/// state changes of its own.
		/// </summary>
		public virtual async Task Save(ISessionAsync sessionAsync)
		{
			await sessionAsync.Save(this);
		}
	}
}
