/*
 * Wraps an NHibernate stateless session as IQueyableDb, so callers build LINQ queries over it
 * through Query<T>().
 */
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client
{
	public struct Queyable : IQueyableDb
	{
		private IStatelessSession stateless;

		public Queyable(IStatelessSession stateless)
		{
			this.stateless = stateless;
		}

		public IQueryable<T> Query<T>()
		{
			return stateless.Query<T>();
		}
	}
}
