using System.Reactive.Disposables;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// An entity whose file can be downloaded from the server and then recorded in the journal.
	/// </summary>
	public abstract class Loadable
	{
		/// <summary>
		/// Cancels the download requested for this entity when disposed.
		/// </summary>
		[Ignore]
		public virtual CancellationDisposable RequstCancellation { get; set; } = new CancellationDisposable();

		/// <summary>
		/// The entity's key: uint or Guid.
		/// </summary>
		public abstract object GetId();
	}
}
