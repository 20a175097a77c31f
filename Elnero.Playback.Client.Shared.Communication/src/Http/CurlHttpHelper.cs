using System.Collections.Generic;
using System.Net;
using Elnero.Playback.Client.Shared.Communication.Interfaces;

namespace Elnero.Playback.Client.Shared.Communication.Http
{
    internal class CurlHttpHelper : IHttpHelper
    {
        private readonly IWebProxyConfiguration _webProxyConfiguration;

        public CurlHttpHelper(IWebProxyConfiguration webProxyConfiguration)
        {
            _webProxyConfiguration = webProxyConfiguration;
        }

        public string Get(string url, string contentType, IDictionary<string, string> headers)
        {
            return Send(url, "GET", contentType, null, headers);
        }

        public string Post(string url, string contentType, string payload, IDictionary<string, string> headers)
        {
            return Send(url, "POST", contentType, payload, headers);
        }

        private string Send(string url, string method, string contentType, string payload, IDictionary<string, string> headers)
        {
            string body;
            var statusCode = CurlSender.Send(url, method, contentType, payload, headers, _webProxyConfiguration, out body);

            // Same outcome as HttpWebRequest: an error status is thrown.
            if (statusCode >= 400)
            {
                throw new WebException(string.Format("The remote server returned an error: ({0}).", statusCode), WebExceptionStatus.ProtocolError);
            }

            return statusCode == (int)HttpStatusCode.NoContent || body.Length == 0 ? null : body;
        }
    }
}
