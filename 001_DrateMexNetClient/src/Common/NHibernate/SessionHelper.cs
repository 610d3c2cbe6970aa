using System.Collections.Generic;
using NHibernate;

namespace Common.NHibernate
{
	public static class SessionHelper
	{
		/// <summary>
		/// A stateless session on the same connection, so it sees the session's uncommitted
		/// work; the caller disposes it, the connection stays open.
		/// </summary>
		public static IStatelessSession Stateless(this ISession session)
		{
			return session.SessionFactory.OpenStatelessSession(session.Connection);
		}

		public static void SaveEach<T>(this ISession session, IEnumerable<T> items)
		{
			foreach (var item in items)
				session.Save(item);
		}

		public static void DeleteEach<T>(this ISession session, IEnumerable<T> items)
		{
			foreach (var item in items)
				session.Delete(item);
		}

		public static void SaveNotNull(this ISession session, object entity)
		{
			if (entity != null)
				session.Save(entity);
		}
	}
}
