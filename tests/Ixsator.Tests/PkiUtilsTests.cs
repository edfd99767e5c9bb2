/*
 * Checks PkiUtils against the certificate that the shared store fixture imports: finding it by a
 * reformatted serial, signing and verifying with it, and reading its subject and issuer fields.
 * Freshly made certificates cover the unknown-issuer and missing-OU cases.
 */
using System;
using System.Linq;
using System.Text;
using Ixsator.Practices.Pki;
using Xunit;

namespace Ixsator.Tests
{
    /// <summary>
    /// The store collection shares one imported certificate across the test classes that name it.
    /// </summary>
    [Collection("store")]
    public class PkiUtilsTests
    {
        readonly StoreCertificate store;

        public PkiUtilsTests(StoreCertificate store) { this.store = store; }

        [Fact]
        public void FindSignAndVerifyWithStoreCertificate()
        {
            var serial = store.Test.Certificate.SerialNumber;
            // Rewrites the serial as lower-case byte pairs joined by dashes, so 0A1B2C becomes
            // 0a-1b-2c, to show that FindCertificate matches a differently formatted serial.
            var dashed = string.Join("-", Enumerable.Range(0, serial.Length / 2).Select(i => serial.Substring(2 * i, 2))).ToLower();
            Assert.Equal(serial, PkiUtils.FindCertificate(dashed).SerialNumber);

            var data = Encoding.UTF8.GetBytes("approval");
            var signature = PkiUtils.Sign(data, dashed);
            var certificateBytes = store.Test.Certificate.RawData;
            Assert.True(PkiUtils.Verify(data, signature, certificateBytes));
            // Changing one character of the signed data must make verification fail.
            Assert.False(PkiUtils.Verify(Encoding.UTF8.GetBytes("approvaL"), signature, certificateBytes));
        }

        [Fact]
        public void GetCertificateDataReadsSubjectAndIssuer()
        {
            var comsign = store.Test.Certificate;
            var data = PkiUtils.GetCertificateData(comsign.RawData);
            Assert.Equal("Vendors", data.OU);
            Assert.Equal("Test Vendor", data.CN);
            Assert.Equal(CertificateIssuer.Comsign, data.Issuer);
            Assert.Equal(comsign.SerialNumber, data.CerificateSerial);
            Assert.Equal(comsign.Subject, data.CerificateSubject);

            // A subject from another organization is still read, but its issuer comes out as
            // UnKnown.
            using (var other = new TestCertificate("/O=Other CA/OU=Buyers/CN=Someone"))
                Assert.Equal(CertificateIssuer.UnKnown, PkiUtils.GetCertificateData(other.Certificate.RawData).Issuer);
        }

        [Fact]
        public void GetCertificateDataRejectsSubjectWithoutOU()
        {
            using (var noOU = new TestCertificate("/O=Comsign/CN=No Unit"))
            {
                var ex = Assert.Throws<Exception>(() => PkiUtils.GetCertificateData(noOU.Certificate.RawData));
                Assert.Equal("Invalid Certificate - issuer or subject, missing information", ex.Message);
            }
        }
    }
}
