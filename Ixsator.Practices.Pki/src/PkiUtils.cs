/*
 * Finds X509 certificates in a certificate store, either through a selection dialog or by serial
 * number, and creates or checks RSA signatures over a SHA-1 hash of raw bytes. Both lookups go
 * through GetCertificate, which opens the store only while a caller-supplied search runs and
 * closes it afterwards. The Sign overload that takes a serial number chains FindCertificate into
 * Sign. GetCertificateData reads a certificate's subject and issuer names into a CertificateData.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Ixsator.Practices.Pki
{
	public static class PkiUtils
	{
		public static X509Certificate2 PropmptForCertificate(StoreName storeName = StoreName.My
			, StoreLocation storeLocation = StoreLocation.CurrentUser)
		{
			return GetCertificate(storeName, storeLocation, store =>
				{
					X509Certificate2Collection result = X509Certificate2UI.SelectFromCollection(
						store.Certificates, "Select Certificate", "Choose a Certificate below.",
						X509SelectionFlag.SingleSelection);
					// A cancelled dialog yields an empty collection, so null is returned.
					return result.Count == 0 ? null : result[0];
				});
		}

		public static X509Certificate2 FindCertificate(string serialNumber, StoreName storeName = StoreName.My,
		                                               StoreLocation storeLocation = StoreLocation.CurrentUser)
		{
			// The assignment also upper-cases serialNumber itself, so "0a-1b" gives "0A-1B" and
			// "0A1B", and a serial written with or without hyphens can match.
			string[] serials = new[]{ serialNumber = serialNumber.ToUpper(), serialNumber.Replace("-", "").ToUpper() };
			return GetCertificate(storeName, storeLocation, store =>
			{
				foreach (var cert in store.Certificates)
				{
					string serialNo = cert.SerialNumber.ToUpper();
					if (serialNo.Equals(serials[0]) || serialNo.Equals(serials[1]))
						return cert;
				}
				// No matching serial gives null.
				return null;
			});
		}

		public static byte[] Sign(byte[] data, X509Certificate2 certificate)
		{
			// The certificate, which MUST have a private key, is used to sign the text
			var rsa = (RSACryptoServiceProvider)certificate.PrivateKey;
			// The hash is signed together with the SHA-1 OID, so Verify must hash with the same
			// algorithm.
			var hash = new SHA1Managed().ComputeHash(data);
			return rsa.SignHash(hash, CryptoConfig.MapNameToOID("SHA1"));
		}

		public static bool Verify(byte[] data, byte[] signature, X509Certificate2 certificate)
		{
			// The certificate, which MUST have the public key, is used to verify the text
			var rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;
			var hash = new SHA1Managed().ComputeHash(data);
			return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), signature);
		}

		public static bool Verify(byte[] data, byte[] signature, byte[] certificateData)
		{
			return Verify(data, signature, new X509Certificate2(certificateData));
		}

		static X509Certificate2 GetCertificate(StoreName storeName, StoreLocation storeLocation
			, Converter<X509Store, X509Certificate2> fn)
		{
			X509Store store = new X509Store(storeName, storeLocation);
			try
			{
				// Open throws if the store does not exist; the finally block closes the store even
				// when fn throws.
				store.Open(OpenFlags.OpenExistingOnly);
				return fn(store);
			}
			finally
			{
				store.Close();
			}
		}

		public static byte[] Sign(byte[] data, string certificateSerialNumber, StoreName storeName = StoreName.My
			, StoreLocation storeLocation = StoreLocation.CurrentUser)
		{
			return Sign(data, FindCertificate(certificateSerialNumber, storeName, storeLocation));
		}

		public static CertificateData GetCertificateData(byte[] certificateStream)
		{
			X509Certificate2 certificate = new X509Certificate2(certificateStream);
			try
			{
				// Each part is the text after the first "OU=" or "CN=" up to the next comma, so
				// "CN=a, OU=b" gives CN "a" and OU "b".
				CertificateData result = new CertificateData()
				{
					OU = Regex.Split(certificate.SubjectName.Name, "OU=")[1].Split(',')[0],
					Issuer = GetCertificateIssuer(certificate.IssuerName.Name),
					CN = Regex.Split(certificate.SubjectName.Name, "CN=")[1].Split(',')[0],
					CerificateSerial = certificate.SerialNumber,
					CerificateSubject = certificate.Subject
				};

				return result;
			}
			catch (Exception)
			{
				// A missing OU or CN makes the index lookup throw, and that error is replaced by
				// this message.
				throw new Exception("Invalid Certificate - issuer or subject, missing information");
			}
		}

		static CertificateIssuer GetCertificateIssuer(string issuerName)
		{
			// Case-insensitive substring match of the enum name against the issuer distinguished
			// name.
			return issuerName.ToLower().Contains(CertificateIssuer.Comsign.ToString().ToLower())
			       	? CertificateIssuer.Comsign
			       	: CertificateIssuer.UnKnown;
		}
	}
}
