/*
 * A WebClient that runs a caller-supplied action on each request it creates, before returning it,
 * so callers can adjust requests, such as adding client certificates.
 */
namespace Ixsator.OnlineTender.WebPagePlugin
{
    using System;
    using System.ComponentModel;
    using System.Net;

    [ToolboxItem(false)]
    internal class WebClientEx : WebClient
    {
        private readonly Action<WebRequest> _requestAction;

        public WebClientEx(Action<WebRequest> requestAction)
        {
            _requestAction = requestAction;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var req = base.GetWebRequest(address);

            _requestAction(req);

            return req;
        }
    }
}
