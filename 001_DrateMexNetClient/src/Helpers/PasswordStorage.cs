using System;
using System.Security.Cryptography;

namespace DrateMex.Net.Client.Helpers
{
	// Checks a password against the hash the server keeps for the login (UserAttr.PasswordHash), so
	// that a known employee can sign in without the server. The hash reads
	// "<iterations>:<salt, base64>:<PBKDF2-SHA1 of the password, base64>".
	public static class PasswordStorage
	{
		public static bool VerifyPassword(string password, string hash)
		{
			if (password == null || string.IsNullOrEmpty(hash))
				return false;
			var parts = hash.Split(':');
			if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations <= 0)
				return false;
			byte[] salt, expected;
			try {
				salt = Convert.FromBase64String(parts[1]);
				expected = Convert.FromBase64String(parts[2]);
			}
			catch (FormatException) {
				return false;
			}
			if (expected.Length == 0)
				return false;
			using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations)) {
				var actual = pbkdf2.GetBytes(expected.Length);
				// Every byte is compared, so the time taken does not tell where the hashes differ.
				var diff = 0;
				for (var i = 0; i < expected.Length; i++)
					diff |= actual[i] ^ expected[i];
				return diff == 0;
			}
		}
	}
}
