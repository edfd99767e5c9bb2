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
        public HostAdapter Host { get; }
        public OnlineTenderHelper Helper { get; } = new OnlineTenderHelper();

        public Plugin(string page)
        {
            Host = new HostAdapter(page);
            Helper.PluginInit(Marshal.GetIUnknownForObject(Host).ToInt64());
        }

        public void Dispose() => Helper.PluginTerm();

        /// <summary>
        /// Runs call, which shows a dialog on this thread; a timer ticking in the dialog's own message loop finds the
        /// window titled title on the virtual screen, types text (if any) into its file name box and presses its
        /// accept button. Asserts that the window came.
        /// </summary>
        public static T Answer<T>(string title, string text, Func<T> call)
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
                    if (text != null) Descendants(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = text;
                    dialog.AcceptButton.PerformClick();
                };
                timer.Start();
                var result = call();
                Assert.True(answered, "no window titled " + title);
                return result;
            }
        }

        static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
}
