/*
 * Declares P/Invoke entry points in crypt32.dll that release a cryptographic message handle and a
 * certificate context. Each returns the native success flag.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DrateMex.Net.Client.Helpers.Crypto
{
    internal static class Interop
    {
        internal static class Crypt32
        {
            /// <summary>
            /// SetLastError lets a caller read the Win32 error code through
            /// Marshal.GetLastWin32Error after a false result.
            /// </summary>
            [DllImport("crypt32.dll", EntryPoint = "CryptMsgClose",
                CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CryptMsgClose(IntPtr hCryptMsg);

            [DllImport("crypt32.dll", EntryPoint = "CertFreeCertificateContext",
                CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool CertFreeCertificateContext(IntPtr pCertContext);
        }
    }
}
