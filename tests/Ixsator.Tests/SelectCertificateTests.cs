using System.Windows.Forms;
using Ixsator.OnlineTender.Entities;
using Xunit;

namespace Ixsator.Tests
{
    [Collection("store")]
    public class SelectCertificateTests : IClassFixture<Portal>
    {
        readonly StoreCertificate store;
        readonly Portal portal;

        public SelectCertificateTests(StoreCertificate store, Portal portal)
        {
            this.store = store;
            this.portal = portal;
        }

        [Fact]
        public void PickerOnLoopbackPageGivesChosenSerialOrNullOnCancel()
        {
            var serial = store.Test.Certificate.SerialNumber;
            using (var plugin = new Plugin("http://localhost/"))
            {
                Assert.Equal(serial, Plugin.Answer("Select Certificate", Plugin.Choose(serial), plugin.Helper.SelectCertificate));
                Assert.Null(Plugin.Answer("Select Certificate", picker => ((Button)picker.CancelButton).PerformClick(), plugin.Helper.SelectCertificate));
            }
        }

        [Fact]
        public void PortalPageGetsNoPicker()
        {
            using (var plugin = new Plugin("https://www.tender-portal.example/"))
                Assert.Null(Plugin.Answer("Select Certificate", Plugin.Accept(), plugin.Helper.SelectCertificate, shows: false));
        }

        [Fact]
        public void UploadWithoutSerialSignsWithChosenCertificate()
        {
            var abstain = UploadApprovalTests.Approval("4004", ApprovalType.Absatin, new AbstainInfo { TenderId = 7 });
            using (var plugin = new Plugin("http://localhost/"))
            {
                Plugin.Answer("Select Certificate", Plugin.Choose(store.Test.Certificate.SerialNumber), () =>
                {
                    plugin.Helper.UploadApproval(portal.Url, "PUT", "", abstain, "done");
                    return 0;
                });
                Assert.True(plugin.Host.WaitForCallback(System.TimeSpan.FromSeconds(30)), "no callback");
                Assert.Equal("done({\"succeed\":true,\"data\":\"4004\"})", plugin.Host.Script);
            }
        }
    }
}
