using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Ixsator.Practices.Pki;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixsator.Tests
{
    /// <summary>A self-signed test certificate made with openssl; Import puts it with its key into the user's My store.</summary>
    public sealed class TestCertificate : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public X509Certificate2 Certificate { get; }

        public TestCertificate(string subject)
        {
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 30 -subj \"{subject}\" -keyout k.pem -out c.pem");
            Run("openssl", "pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            Certificate = new X509Certificate2(Path.Combine(dir, "c.pfx"), "test");
        }

        public TestCertificate Import()
        {
            Run("certmgr", "-add -c -p test My c.pfx");
            return this;
        }

        void Run(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                p.StandardOutput.ReadToEnd();
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + ": " + error);
            }
        }

        public void Dispose()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(Certificate);
            store.Close();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>The certificate that the tests sign with, in the store for the whole run.</summary>
    public sealed class StoreCertificate : IDisposable
    {
        public TestCertificate Test { get; }

        public StoreCertificate()
        {
            // Mono now and then gives this certificate back from its store without the private key that certmgr
            // imported (about one run in twenty here); a new one is made then.
            for (var tries = 1; ; tries++)
            {
                Test = new TestCertificate("/O=Comsign Test/OU=Vendors/CN=Test Vendor").Import();
                if (tries == 5 || PkiUtils.FindCertificate(Test.Certificate.SerialNumber).PrivateKey != null) return;
                Test.Dispose();
            }
        }

        public void Dispose() => Test.Dispose();
    }

    [CollectionDefinition("store")]
    public class StoreCollection : ICollectionFixture<StoreCertificate> { }
}
