/*
 * Runs UploadApproval end to end against the TenderPortal program, started on a free loopback
 * port, and reads the result from the script that the plug-in sends back to the page. The portal
 * answers with the approval id only when a valid signature covers an internal zip holding
 * FILE<id>.html, .xml and .json, so a success callback carrying the id shows that the whole chain
 * worked. Other tests check the zip layout directly, the failure callbacks, the certificate choice
 * when no serial is given, and a page off the tender site.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixsator.OnlineTender.Compression;
using Ixsator.OnlineTender.Entities;
using Ixsator.OnlineTender.WebPagePlugin;
using Ixsator.Practices.Pki;
using Newtonsoft.Json;
using Xunit;

namespace Ixsator.Tests
{
    /// <summary>The stand-in portal (stubs/TenderPortal) on a free loopback port.</summary>
    public sealed class Portal : IDisposable
    {
        readonly Process process;

        public string Url { get; }

        public Portal()
        {
            // Keeps the trailing slash, because this URL is also the HttpListener prefix, and
            // HttpListener requires prefixes to end in a slash.
            Url = $"http://127.0.0.1:{FreePort()}/";
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TenderPortal.exe");
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {Url}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first line blocks until the portal has started listening, so no request
            // arrives before the listener is up.
            process.StandardOutput.ReadLine(); // "Listening on ..."
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick an unused loopback port, which is read back and then
            // released.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose() => process.Kill();
    }

    [Collection("store")]
    public class UploadApprovalTests : IClassFixture<Portal>
    {
        readonly StoreCertificate store;
        readonly Portal portal;

        public UploadApprovalTests(StoreCertificate store, Portal portal)
        {
            this.store = store;
            this.portal = portal;
        }

        /// <summary>
        /// Builds the approval JSON that a page would pass in. Info is serialized a second time
        /// into the Json field, so it travels as a string.
        /// </summary>
        static string Approval(string id, ApprovalType type, object info) => JsonConvert.SerializeObject(new ApprovalInfo
        {
            Id = id, Type = type, Html = "<p>approval</p>", Xml = "<approval/>", Json = JsonConvert.SerializeObject(info)
        });

        static string Upload(string url, string serial, string approvalJson)
        {
            using (var plugin = new Plugin("http://localhost/"))
            {
                // The last argument names the page function, so the callback script has the form
                // done({...}).
                plugin.Helper.UploadApproval(url, "POST", serial, approvalJson, "done");
                Assert.True(plugin.Host.WaitForCallback(TimeSpan.FromSeconds(30)), "no callback");
                return plugin.Host.Script;
            }
        }

        [Fact]
        public void ProposalWithAttachmentUploadsAndPortalAnswersItsId()
        {
            var attachment = Path.GetTempFileName();
            File.WriteAllText(attachment, "offer");
            var proposal = new ProposalInfo
            {
                Tender = new Tender { Header = new TenderHeader { Id = 7 } },
                Attachments = new[] { new AttachementInfo { Path = attachment } }
            };
            var script = Upload(portal.Url + "upload", store.Test.Certificate.SerialNumber, Approval("1001", ApprovalType.ProposalApproval, proposal));
            File.Delete(attachment);
            // The portal's answer, the id 1001, comes back as data in a succeed-true callback.
            Assert.Equal("done({\"succeed\":true,\"data\":\"1001\"})", script);
        }

        [Fact]
        public void AbstainExternalZipHoldsSignedInternalZipWithoutAttachments()
        {
            var approval = JsonConvert.DeserializeObject<ApprovalInfo>(Approval("2002", ApprovalType.Absatin, new AbstainInfo { TenderId = 7 }));
            var certificate = PkiUtils.FindCertificate(store.Test.Certificate.SerialNumber);
            // Calls the zip builder directly, without attachments, to check the layout that the
            // portal receives.
            var external = CompressionUtils.ExtractZip(OnlineTenderHelper.CreateExteranlZip(approval, certificate, null, new AbstainInfo { TenderId = 7 }));

            Assert.Equal(new[] { "certificate.cer", "internal.zip", "signatory.sgn" }, external.Keys.OrderBy(k => k));
            Assert.True(PkiUtils.Verify(external["internal.zip"], external["signatory.sgn"], external["certificate.cer"]));
            var inside = CompressionUtils.ExtractZip(external["internal.zip"]);
            // Inside the internal zip, all three files are named after the approval id 2002.
            Assert.Equal(new[] { "FILE2002.html", "FILE2002.json", "FILE2002.xml" }, inside.Keys.OrderBy(k => k));
            Assert.Equal("<approval/>", Encoding.UTF8.GetString(inside["FILE2002.xml"]));
        }

        [Fact]
        public void UnknownSerialOrUnreachablePortalCallsBackFailure()
        {
            var abstain = Approval("3003", ApprovalType.Absatin, new AbstainInfo { TenderId = 7 });
            // A serial that matches no certificate in the store gives a failure callback with this
            // message.
            var script = Upload(portal.Url, "0BADC0DE", abstain);
            Assert.StartsWith("done({\"succeed\":false,\"data\":{\"message\":\"Certificate not found.\"", script);

            // A port that was just freed has no listener, so the upload fails. Only the start of
            // the failure is checked, because the message text depends on the error.
            script = Upload($"http://127.0.0.1:{Portal.FreePort()}/", store.Test.Certificate.SerialNumber, abstain);
            Assert.StartsWith("done({\"succeed\":false,\"data\":{\"message\":", script);
        }

        [Fact]
        public void UploadWithoutSerialSignsWithChosenCertificate()
        {
            var abstain = Approval("4004", ApprovalType.Absatin, new AbstainInfo { TenderId = 7 });
            // An empty serial makes UploadApproval show the picker, which Choose answers while the
            // Upload call runs.
            var script = Plugin.Answer("Select Certificate", Plugin.Choose(store.Test.Certificate.SerialNumber), () => Upload(portal.Url, "", abstain));
            Assert.Equal("done({\"succeed\":true,\"data\":\"4004\"})", script);
        }

        [Fact]
        public void PageOffTheTenderSiteUploadsNothing()
        {
            var abstain = Approval("5005", ApprovalType.Absatin, new AbstainInfo { TenderId = 7 });
            using (var plugin = Plugin.Answer("Error on client component", Plugin.Accept(), () => new Plugin("http://eviltender-portal.example/")))
            {
                plugin.Helper.UploadApproval(portal.Url, "POST", store.Test.Certificate.SerialNumber, abstain, "done");
                // No callback may come within five seconds. The script is shown only if one did
                // come.
                Assert.False(plugin.Host.WaitForCallback(TimeSpan.FromSeconds(5)), plugin.Host.Script);
            }
        }
    }
}
