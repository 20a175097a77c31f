using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using Elnero.Playback.Client.Shared.Communication.Interfaces;
using TorroRen.Common;

namespace Elnero.Playback.Client.Shared.Communication.Http
{
    /// <summary>
    /// Sends HTTP requests through Debian's curl program instead of Mono's HttpWebRequest.
    /// </summary>
    public static class CurlSender
    {
        private const int TimeoutSeconds = 300;

        /// <summary>
        /// Sends a GET and returns only its status code.
        /// </summary>
        public static HttpGetResponse SendHttpGetRequest(string url, IDictionary<string, string> headers, IWebProxyConfiguration webProxyConfiguration)
        {
            string body;
            var statusCode = Send(url, "GET", null, null, headers, webProxyConfiguration, out body);
            return new HttpGetResponse { StatusCode = (HttpStatusCode)statusCode };
        }

        /// <summary>
        /// Runs curl and returns the HTTP status code (0 when curl could not reach the server);
        /// the response body is given in body.
        /// </summary>
        internal static int Send(string url, string method, string contentType, string payload, IDictionary<string, string> headers,
            IWebProxyConfiguration webProxyConfiguration, out string body)
        {
            var arguments = new StringBuilder("-s -S -X " + method + " --max-time " + TimeoutSeconds + " -w \"\\n%{http_code}\"");
            if (webProxyConfiguration != null && webProxyConfiguration.IsProxyValid())
            {
                arguments.Append(" -x ").Append(Quote(webProxyConfiguration.ProxyAddressString));
            }
            if (contentType != null)
            {
                arguments.Append(" -H ").Append(Quote("Content-Type: " + contentType));
            }
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    arguments.Append(" -H ").Append(Quote(header.Key + ": " + header.Value));
                }
            }
            if (payload != null)
            {
                arguments.Append(" --data-binary @-");
            }
            arguments.Append(' ').Append(Quote(url));

            var startInfo = new ProcessStartInfo("curl", arguments.ToString())
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };

            using (var process = Process.Start(startInfo))
            {
                if (payload != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(payload);
                    process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                }
                process.StandardInput.Close();

                var errorReader = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // curl writes the body, then a new line and the status code (-w).
                var split = output.LastIndexOf('\n');
                body = split < 0 ? string.Empty : output.Substring(0, split);
                int statusCode;
                int.TryParse(output.Substring(split + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out statusCode);

                if (process.ExitCode != 0 && statusCode == 0)
                {
                    throw new WebException(string.Format("curl failed with exit code {0} for '{1}': {2}", process.ExitCode, url, errorReader.Result.Trim()),
                        WebExceptionStatus.ConnectFailure);
                }

                return statusCode;
            }
        }

        private static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
