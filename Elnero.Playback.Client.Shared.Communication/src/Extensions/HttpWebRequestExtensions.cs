using System;
using System.Collections.Generic;
using System.Net;

namespace Elnero.Playback.Client.Shared.Communication.Extensions
{
    public static class HttpWebRequestExtensions
    {
        /// <summary>
        /// Copies the headers onto the request. Headers HttpWebRequest keeps as properties
        /// (User-Agent, Accept, Content-Type, Referer) are set through them.
        /// </summary>
        public static void FillHeaders(this HttpWebRequest request, IDictionary<string, string> headers)
        {
            if (headers == null)
            {
                return;
            }

            foreach (var header in headers)
            {
                switch (header.Key.ToLowerInvariant())
                {
                    case "user-agent":
                        request.UserAgent = header.Value;
                        break;
                    case "accept":
                        request.Accept = header.Value;
                        break;
                    case "content-type":
                        request.ContentType = header.Value;
                        break;
                    case "referer":
                        request.Referer = header.Value;
                        break;
                    default:
                        request.Headers[header.Key] = header.Value;
                        break;
                }
            }
        }
    }
}
