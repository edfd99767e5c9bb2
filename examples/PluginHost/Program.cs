// Example host: plays the browser's plug-in system for OnlineTenderHelper, and no more.
namespace PluginHost
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;

    using Ixsator.OnlineTender.WebPagePlugin;

    /// <summary>
    ///     The host object adapter whose pointer the plug-in gets in PluginInit; the plug-in calls its members by reflection.
    /// </summary>
    public class HostAdapter
    {
        private readonly string location;

        /// <summary>
        ///     Set when the plug-in calls back into the page through ExecuteScript.
        /// </summary>
        public readonly ManualResetEvent CallbackCame = new ManualResetEvent(false);

        public HostAdapter(string location)
        {
            this.location = location;
        }

        /// <summary>
        ///     The last script the plug-in asked the page to run.
        /// </summary>
        public string Script { get; private set; }

        public string GetLocation()
        {
            return this.location;
        }

        public void ExecuteScript(string javaScript)
        {
            Console.WriteLine(javaScript);
            this.Script = javaScript;
            this.CallbackCame.Set();
        }

        /// <summary>
        ///     Waits for the page callback as a browser's UI thread does: once a dialog has run on this thread, the
        ///     upload completes through this thread's messages, so they are handled meanwhile.
        /// </summary>
        public bool WaitForCallback(TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            var pump = SynchronizationContext.Current is WindowsFormsSynchronizationContext;
            while (!this.CallbackCame.WaitOne(50))
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                if (pump)
                {
                    Application.DoEvents();
                }
            }

            return true;
        }
    }

    public static class Program
    {
        /// <summary>
        ///     Usage: PluginHost.exe PAGE-URL METHOD [ARG...]
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: PluginHost.exe PAGE-URL METHOD [ARG...]");
                return 2;
            }

            var adapter = new HostAdapter(args[0]);
            var plugin = new OnlineTenderHelper();
            plugin.PluginInit(Marshal.GetIUnknownForObject(adapter).ToInt64());

            var method = typeof(OnlineTenderHelper).GetMethod(args[1]);
            var result = method.Invoke(plugin, args.Skip(2).ToArray<object>());
            if (method.ReturnType != typeof(void))
            {
                Console.WriteLine(result ?? "(null)");
            }

            if (method.Name == "UploadApproval" && !adapter.WaitForCallback(TimeSpan.FromSeconds(30)))
            {
                Console.Error.WriteLine("No callback within 30 seconds.");
            }

            plugin.PluginTerm();
            return 0;
        }
    }
}
