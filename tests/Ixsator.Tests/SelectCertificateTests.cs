using System.Windows.Forms;
using Xunit;

namespace Ixsator.Tests
{
    [Collection("store")]
    public class SelectCertificateTests
    {
        readonly StoreCertificate store;

        public SelectCertificateTests(StoreCertificate store) { this.store = store; }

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
    }
}
