/*
 * Declares crypt32 and advapi32 imports. The caller releases a provider from
 * CryptAcquireCertificatePrivateKey with CryptReleaseContext only when pfCallerFreeProv comes back
 * true.
 */
using System;
using System.Runtime.InteropServices;

namespace DrateMex.Net.Client.Helpers
{
	/// <summary>
	/// crypt32 calls for the private key of a signing certificate.
	/// </summary>
	public static partial class WinApi
	{
		[Flags]
		public enum CryptAcquireKeyFlags : uint
		{
			CRYPT_ACQUIRE_CACHE_FLAG = 0x1,
			/// <summary>
			/// Silent acquisition fails rather than prompting the user.
			/// </summary>
			CRYPT_ACQUIRE_SILENT_FLAG = 0x40
		}

		[DllImport("crypt32.dll", SetLastError = true)]
		public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, CryptAcquireKeyFlags dwFlags,
			IntPtr pvReserved, ref IntPtr phCryptProv, ref uint pdwKeySpec, ref bool pfCallerFreeProv);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);
	}
}
