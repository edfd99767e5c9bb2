using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Ixsator.OnlineTender.WebPagePlugin;
using PluginHost;
using System.Windows.Forms;
using Xunit;

namespace Ixsator.Tests
{
    /// <summary>The real plug-in, started the way the example host starts it.</summary>
    public sealed class Plugin : IDisposable
    {
        // Mono's WinForms context posts to the thread that made the process's first control, and xunit moves tests
        // between threads, so an upload after a dialog would complete on a thread that no longer runs messages.
        static Plugin() => WindowsFormsSynchronizationContext.AutoInstall = false;

        public HostAdapter Host { get; }
        public OnlineTenderHelper Helper { get; } = new OnlineTenderHelper();

        public Plugin(string page)
        {
            Host = new HostAdapter(page);
            Helper.PluginInit(Marshal.GetIUnknownForObject(Host).ToInt64());
        }

        public void Dispose() => Helper.PluginTerm();

        /// <summary>
        /// Runs call, which may show a dialog on this thread; a timer ticking in the dialog's own message loop finds the
        /// window titled title on the virtual screen and answers it. Asserts that the window came, or did not.
        /// </summary>
        public static T Answer<T>(string title, Action<Form> answer, Func<T> call, bool shows = true)
        {
            var answered = false;
            using (var timer = new Timer { Interval = 300 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
                    if (dialog == null) return;
                    timer.Stop();
                    answered = true;
                    answer(dialog);
                };
                timer.Start();
                var result = call();
                Assert.True(shows == answered, (shows ? "no window titled " : "unexpected window ") + title);
                return result;
            }
        }

        /// <summary>Types fileName (if any) into a file dialog's name box, then presses the dialog's accept button.</summary>
        public static Action<Form> Accept(string fileName = null) => dialog =>
        {
            if (fileName != null) Descendants(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
            dialog.AcceptButton.PerformClick();
        };

        /// <summary>Chooses the certificate with this serial in the certificate picker, then presses OK.</summary>
        public static Action<Form> Choose(string serial) => picker =>
        {
            Descendants(picker).OfType<ListView>().Single().Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == serial).Selected = true;
            picker.AcceptButton.PerformClick();
        };

        static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
}
