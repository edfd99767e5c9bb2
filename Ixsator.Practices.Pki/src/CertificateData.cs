/*
 * Holds a certificate's subject OU and CN, its issuer kind, its serial and its subject; UnKnown
 * marks any unmatched issuer.
 */
namespace Ixsator.Practices.Pki
{
	public class CertificateData
	{
		public string OU { get; set; }
		public string CN { get; set; }
		public CertificateIssuer Issuer { get; set; }
		public string CerificateSerial { get; set; }
		public string CerificateSubject { get; set; }
	}

	public enum CertificateIssuer
	{
		UnKnown = -1,
		Comsign
	}
}
