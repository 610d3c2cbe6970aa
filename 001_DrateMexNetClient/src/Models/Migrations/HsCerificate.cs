/*
 * Rewrites the HsCert setting so it names the certificate with its full serial number. It scans
 * the current user's personal store and formats each certificate with names, the last four serial
 * characters, validity dates and signature algorithm. When that text matches the saved value, it
 * writes the same text with the whole serial and stops.
 */
using DrateMex.Net.Client.Models.Commands;
using Common.Tools;
using Dapper;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class HsCerificate : IDataMigration
	{
		public uint ExecuteOrder => 45;

		public void Up(DbConnection connection)
		{
			var currentCert = connection.Query<string>("SELECT HsCert FROM Settings").FirstOrDefault();

			var store = new X509Store(StoreName.My);

			try
			{
				store.Open(OpenFlags.ReadOnly);

				foreach (var certificate in store.Certificates.OfType<X509Certificate2>())
				{
					// For example, serial 01A2B3C4 appears here as (B3C4); the dates use the
					// current culture's short format.
					var certString = string.Format("{0} - {1} ({2}), {3}-{4}, {5}",
						certificate.GetNameInfo(X509NameType.SimpleName, false),
						certificate.GetNameInfo(X509NameType.SimpleName, true),
						certificate.SerialNumber?.Substring(certificate.SerialNumber.Length - 4, 4),
						certificate.NotBefore.ToShortDateString(),
						certificate.NotAfter.ToShortDateString(),
						certificate.SignatureAlgorithm.FriendlyName);

					if (!currentCert.Match(certString))
						continue;

					var newCertString = string.Format("{0} - {1} ({2}), {3}-{4}, {5}",
						certificate.GetNameInfo(X509NameType.SimpleName, false),
						certificate.GetNameInfo(X509NameType.SimpleName, true),
						certificate.SerialNumber,
						certificate.NotBefore.ToShortDateString(),
						certificate.NotAfter.ToShortDateString(),
						certificate.SignatureAlgorithm.FriendlyName);

					connection.Execute(@"
update Settings
set HsCert = @newCert", new { newCert = newCertString });

					break;
				}
			}
			finally
			{
				// The store is closed even if the update throws.
				store.Close();
			}
		}
	}
}
