/*
 * Sign duplicates the certificate context, gets its private key handle, builds one signer entry
 * and one embedded certificate in unmanaged memory, feeds the data to crypt32 in a single final
 * update, then reads the encoded message back. Its finally block releases the message, the
 * unmanaged blocks and the context on success and on every throw. HashOid chooses the signer's
 * digest algorithm from the key algorithm, and SignManaged produces the same detached form through
 * SignedCms.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace DrateMex.Net.Client.Helpers.Crypto
{
	/// <summary>
	/// Detached CMS (PKCS#7) signatures with the signer's certificate included. Sign goes through
	/// crypt32 and the certificate's own cryptographic provider, since GOST keys live in a provider
	/// .NET cannot use; SignManaged uses .NET's SignedCms for keys .NET can use (the test signing of
	/// LocalSettings.DebugUseTestSign, on machines without crypt32).
	/// </summary>
	public static class NativeCrypto
	{
		/// <summary>
		/// Both ASN.1 encodings are combined when the message is opened; the detached flag keeps
		/// the data out of the message, so a verifier needs the original bytes.
		/// </summary>
		private const uint X509_ASN_ENCODING = 0x1;
		private const uint PKCS_7_ASN_ENCODING = 0x10000;
		private const uint CMSG_DETACHED_FLAG = 0x4;
		private const uint CMSG_SIGNED = 2;
		private const uint CMSG_CONTENT_PARAM = 2;

		/// <summary>
		/// These structs mirror the crypt32 layouts field by field; sequential layout keeps that
		/// order, and each cbSize is filled from Marshal.SizeOf.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct CERT_CONTEXT
		{
			public uint dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public uint cbCertEncoded;
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CRYPTOAPI_BLOB
		{
			public uint cbData;
			public IntPtr pbData;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CRYPT_ALGORITHM_IDENTIFIER
		{
			/// <summary>
			/// The object identifier crosses to crypt32 as an ANSI C string, allocated by
			/// StructureToPtr.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			public CRYPTOAPI_BLOB Parameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CMSG_SIGNER_ENCODE_INFO
		{
			public uint cbSize;
			public IntPtr pCertInfo;
			public IntPtr hCryptProv;
			public uint dwKeySpec;
			public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
			public IntPtr pvHashAuxInfo;
			public uint cAuthAttr;
			public IntPtr rgAuthAttr;
			public uint cUnauthAttr;
			public IntPtr rgUnauthAttr;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct CMSG_SIGNED_ENCODE_INFO
		{
			public uint cbSize;
			public uint cSigners;
			public IntPtr rgSigners;
			public uint cCertEncoded;
			public IntPtr rgCertEncoded;
			public uint cCrlEncoded;
			public IntPtr rgCrlEncoded;
		}

		[DllImport("crypt32.dll", SetLastError = true)]
		private static extern IntPtr CryptMsgOpenToEncode(uint dwMsgEncodingType, uint dwFlags, uint dwMsgType,
			ref CMSG_SIGNED_ENCODE_INFO pvMsgEncodeInfo, [MarshalAs(UnmanagedType.LPStr)] string pszInnerContentObjID,
			IntPtr pStreamInfo);

		[DllImport("crypt32.dll", SetLastError = true)]
		private static extern bool CryptMsgUpdate(IntPtr hCryptMsg, byte[] pbData, uint cbData, bool fFinal);

		[DllImport("crypt32.dll", SetLastError = true)]
		private static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex, byte[] pvData,
			ref uint pcbData);

		[DllImport("crypt32.dll", SetLastError = true)]
		private static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

		public static byte[] Sign(byte[] data, X509Certificate2 cert)
		{
			// The duplicate gives this method its own reference to the context, released in
			// finally.
			var context = CertDuplicateCertificateContext(cert.Handle);
			if (context == IntPtr.Zero)
				throw new Win32Exception(Marshal.GetLastWin32Error());
			// These start at zero so finally frees only what was actually allocated or opened.
			var signers = IntPtr.Zero;
			var certs = IntPtr.Zero;
			var msg = IntPtr.Zero;
			try {
				var prov = IntPtr.Zero;
				uint keySpec = 0;
				var freeProv = false;
				// The provider handle is cached on the certificate context and freed with it.
				if (!WinApi.CryptAcquireCertificatePrivateKey(context, WinApi.CryptAcquireKeyFlags.CRYPT_ACQUIRE_CACHE_FLAG,
						IntPtr.Zero, ref prov, ref keySpec, ref freeProv))
					throw new CryptographicException(Marshal.GetLastWin32Error());

				// The blob below reuses the context's pointer to the encoded certificate, so the
				// context must stay alive until the message is closed.
				var certContext = (CERT_CONTEXT)Marshal.PtrToStructure(context, typeof(CERT_CONTEXT));
				var signer = new CMSG_SIGNER_ENCODE_INFO {
					cbSize = (uint)Marshal.SizeOf(typeof(CMSG_SIGNER_ENCODE_INFO)),
					pCertInfo = certContext.pCertInfo,
					hCryptProv = prov,
					dwKeySpec = keySpec,
					HashAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER { pszObjId = HashOid(cert) }
				};
				signers = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CMSG_SIGNER_ENCODE_INFO)));
				// False is passed because the block is fresh and holds no old structure to
				// destroy.
				Marshal.StructureToPtr(signer, signers, false);
				var certBlob = new CRYPTOAPI_BLOB { cbData = certContext.cbCertEncoded, pbData = certContext.pbCertEncoded };
				certs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CRYPTOAPI_BLOB)));
				Marshal.StructureToPtr(certBlob, certs, false);
				var info = new CMSG_SIGNED_ENCODE_INFO {
					cbSize = (uint)Marshal.SizeOf(typeof(CMSG_SIGNED_ENCODE_INFO)),
					cSigners = 1,
					rgSigners = signers,
					cCertEncoded = 1,
					rgCertEncoded = certs
				};

				msg = CryptMsgOpenToEncode(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, CMSG_DETACHED_FLAG, CMSG_SIGNED,
					ref info, null, IntPtr.Zero);
				if (msg == IntPtr.Zero)
					throw new CryptographicException(Marshal.GetLastWin32Error());
				// All data goes in one call with fFinal true, so the message is complete before
				// its content is read.
				if (!CryptMsgUpdate(msg, data, (uint)data.Length, true))
					throw new CryptographicException(Marshal.GetLastWin32Error());
				// The first call, with a null buffer, only reports the needed size; the second
				// fills the buffer and may report fewer bytes, hence the trim.
				uint size = 0;
				if (!CryptMsgGetParam(msg, CMSG_CONTENT_PARAM, 0, null, ref size))
					throw new CryptographicException(Marshal.GetLastWin32Error());
				var result = new byte[size];
				if (!CryptMsgGetParam(msg, CMSG_CONTENT_PARAM, 0, result, ref size))
					throw new CryptographicException(Marshal.GetLastWin32Error());
				if (size < result.Length)
					Array.Resize(ref result, (int)size);
				return result;
			}
			finally {
				if (msg != IntPtr.Zero)
					Interop.Crypt32.CryptMsgClose(msg);
				if (signers != IntPtr.Zero) {
					// DestroyStructure frees the OID string that StructureToPtr allocated inside
					// the signer entry before the block itself is freed.
					Marshal.DestroyStructure(signers, typeof(CMSG_SIGNER_ENCODE_INFO));
					Marshal.FreeHGlobal(signers);
				}
				if (certs != IntPtr.Zero)
					Marshal.FreeHGlobal(certs);
				// Freed last, after the message, because the signer info and the certificate blob
				// point into this context.
				Interop.Crypt32.CertFreeCertificateContext(context);
			}
		}

		public static byte[] SignManaged(byte[] data, X509Certificate2 cert)
		{
			// True makes the signature detached, as Sign's is.
			var cms = new SignedCms(new ContentInfo(data), true);
			cms.ComputeSignature(new CmsSigner(cert));
			return cms.Encode();
		}

		// The digest that goes with the key: GOST R 34.11-2012 for GOST R 34.10-2012 keys,
		// GOST R 34.11-94 for GOST R 34.10-2001, SHA-256 otherwise.
		private static string HashOid(X509Certificate2 cert)
		{
			// Chooses by the public key algorithm OID; every other algorithm gets the default.
			switch (cert.PublicKey.Oid.Value) {
				case "1.2.643.7.1.1.1.1":
					return "1.2.643.7.1.1.2.2";
				case "1.2.643.7.1.1.1.2":
					return "1.2.643.7.1.1.2.3";
				case "1.2.643.2.2.19":
					return "1.2.643.2.2.9";
				default:
					return "2.16.840.1.101.3.4.2.1";
			}
		}
	}
}
