using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using NHibernate;

namespace DrateMex.Net.Client
{
	/// <summary>
	/// Base of the entities that are uploaded by the sync: IsNew is the dirty flag the upload
	/// selects on, and rows are hidden rather than deleted so the server learns of the removal.
	/// </summary>
	public abstract class BaseSync : BaseNotify
	{
		public virtual bool IsNew { get; set; }

		public virtual bool Hidden { get; set; }

		public virtual void Hide()
		{
			Hidden = true;
			IsNew = true;
		}

		public virtual void Hide(ISession session)
		{
			Hide();
			session.SaveOrUpdate(this);
		}

		public virtual Task Hide(ISessionAsync session)
		{
			Hide();
			return session.Save(this);
		}
	}
}
