// Stand-in for Devart.Data.MySql.MySqlException (not served by NuGet): a server or connection error whose Code is the
// MySQL error number (1452: a foreign key fails), made from MySqlConnector's exception.
using System;
using System.Data.Common;

namespace Devart.Data.MySql
{
	public class MySqlException : DbException
	{
		public MySqlException(string message, int code, Exception innerException)
			: base(message, innerException)
		{
			Code = code;
		}

		public int Code { get; }

		internal static void Translate(Action action)
		{
			Translate<object>(() => {
				action();
				return null;
			});
		}

		internal static T Translate<T>(Func<T> func)
		{
			try {
				return func();
			}
			catch (MySqlConnector.MySqlException e) {
				throw new MySqlException(e.Message, e.Number, e);
			}
		}
	}
}
