/*
 * Data migration, order 6, that moves the single user kept in Settings into Logins. It takes the
 * first UserName and Password, adds a login whose Name and Identity are both the user name, and
 * points Permissions at it. A non-empty password is then stored in BinDatas, encrypted with DPAPI
 * for the current user.
 */
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class MigrateToLogin : IDataMigration
	{
		public uint ExecuteOrder => 6;

		public void Up(DbConnection connection)
		{
			var login = connection.Query<string>("select UserName from Settings").FirstOrDefault();
			var password = connection.Query<string>("select Password from Settings").FirstOrDefault();
			if (string.IsNullOrEmpty(login))
				return;

			// The update has no where clause, so every Permissions row receives this login.
			connection.Execute(@"insert into Logins(Name, Identity) values(@login, @login);
update Permissions
set LoginId = (select Id from Logins where Identity = @login limit 1)
", new { login });

			if (string.IsNullOrEmpty(password))
				return;

			// The 20 random bytes serve as DPAPI entropy. They are stored ahead of the ciphertext,
			// so the first 20 bytes of Payload are needed to unprotect it.
			var salt = new byte[20];
			using (var rng = new RNGCryptoServiceProvider())
				rng.GetBytes(salt);
			var entropy = Encoding.UTF8.GetBytes(password);
			var secret = ProtectedData.Protect(entropy, salt, DataProtectionScope.CurrentUser);
			var payload = salt.Concat(secret).ToArray();
			connection.Execute("insert into BinDatas(KeyName, Payload) values(@login, @payload)",
				new { login, payload });
		}
	}
}
