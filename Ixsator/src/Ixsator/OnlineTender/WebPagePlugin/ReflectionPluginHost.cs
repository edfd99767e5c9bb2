/*
 * Wraps the browser host's COM object, rebuilt from a raw IUnknown pointer, and calls its
 * RaiseEvent, ExecuteScript, GetWindowHandle and GetLocation members late-bound by name through
 * reflection, so no interop interface is needed. Dispose releases the COM object.
 */
namespace Ixsator.OnlineTender.WebPagePlugin
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;

    internal class ReflectionPluginHost : IDisposable
    {
        private readonly object _delegatee;

        public ReflectionPluginHost(long hostIUnknownPtr)
        {
            this._delegatee = Marshal.GetObjectForIUnknown(new IntPtr(hostIUnknownPtr));
        }

        public void RaiseEvent(string eventName, string jsonParamObject)
        {
            this._delegatee.GetType()
                .InvokeMember("RaiseEvent", BindingFlags.InvokeMethod, null, _delegatee, new object[] { eventName, jsonParamObject });
        }

        public void ExecuteScript(string javaScript)
        {
            this._delegatee.GetType()
                .InvokeMember("ExecuteScript", BindingFlags.InvokeMethod, null, _delegatee, new string[] { javaScript });
        }

        public IntPtr GetWindowHandle()
        {
            return (IntPtr)this._delegatee.GetType()
                .InvokeMember("GetWindowHandle", BindingFlags.InvokeMethod, null, _delegatee, null);
        }

        public string GetLocation()
        {
            return (string)this._delegatee.GetType()
                .InvokeMember("GetLocation", BindingFlags.InvokeMethod, null, _delegatee, null);
        }

        public void Dispose()
        {
            // After the release the wrapper should not be used again, since calls on a released
            // COM object fail.
            Marshal.ReleaseComObject(this._delegatee);
        }
    }
}
