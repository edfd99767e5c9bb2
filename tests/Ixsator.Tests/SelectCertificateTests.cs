/*
 * Opens the certificate picker from a portal page twice: choosing the store certificate's serial
 * returns that serial, and cancelling returns null.
 */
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
        public void PickerOnPortalPageGivesChosenSerialOrNullOnCancel()
        {
            var serial = store.Test.Certificate.SerialNumber;
            using (var plugin = new Plugin("https://www.tender-portal.example/"))
            {
                Assert.Equal(serial, Plugin.Answer("Select Certificate", Plugin.Choose(serial), plugin.Helper.SelectCertificate));
                // Pressing the picker's cancel button must make SelectCertificate return null
                // instead of a serial.
                Assert.Null(Plugin.Answer("Select Certificate", picker => ((Button)picker.CancelButton).PerformClick(), plugin.Helper.SelectCertificate));
            }
        }
    }
}
