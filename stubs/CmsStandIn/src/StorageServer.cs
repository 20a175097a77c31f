// Stand-in for the CMS media storage (the blob store the player downloads from); the CMS is a server that commands
// other machines and is not rebuilt. Over HTTP on loopback, under the storage URL (DownloadService.StorageUrl):
//   GET|HEAD <StorageUrl>/<DesignID>                    the design's file (LibraryManager builds this URL)
//   GET|HEAD <StorageUrl>/player/versions/<zip name>    the scenario's update zip, for a name with "_<version>_"
//   GET|HEAD <StorageUrl>/player/<dir>/<name>           <scenario>/player/<dir>/<name> (static files: cef, mpv, ...)
// A Range header (bytes=from-to, as HttpFileDownloadProcessor sends) gets 206 and that slice.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Elnero.Playback.Client.Shared.Logging;

namespace CmsStandIn
{
    public class StorageServer : IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(StorageServer));

        private readonly CheckInProcessor processor;
        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;

        public StorageServer(CheckInProcessor processor, Uri storageUrl)
        {
            this.processor = processor;
            basePath = storageUrl.AbsolutePath.TrimEnd('/');
            listener.Prefixes.Add(string.Format("http://{0}:{1}{2}/", storageUrl.Host, storageUrl.Port, basePath));
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "storage" }.Start();
        }

        /// <summary>The file for a request path (the URL's absolute path), or null.</summary>
        public string Resolve(Scenario scenario, string absolutePath)
        {
            var path = Uri.UnescapeDataString(absolutePath);
            if (!path.StartsWith(basePath + "/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var rest = path.Substring(basePath.Length + 1);

            Guid designID;
            string file;
            if (Guid.TryParse(rest.Trim('/'), out designID))
            {
                return scenario.DesignFiles.TryGetValue(designID, out file) ? file : null;
            }

            if (rest.StartsWith("player/versions/", StringComparison.OrdinalIgnoreCase) && scenario.UpdateFile != null)
            {
                var name = rest.Substring("player/versions/".Length);
                if (name.Contains("_" + scenario.UpdateVersion + "_") || string.Equals(name, Path.GetFileName(scenario.UpdateFile), StringComparison.OrdinalIgnoreCase))
                {
                    return scenario.UpdateFile;
                }
            }

            if (rest.StartsWith("player/", StringComparison.OrdinalIgnoreCase) && !rest.Split('/').Contains(".."))
            {
                file = Path.Combine(scenario.Folder, rest);
                return File.Exists(file) ? file : null;
            }
            return null;
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var range = request.Headers["Range"] ?? request.Headers["x-ms-range"];
            try
            {
                string file = null;
                try
                {
                    file = Resolve(processor.LoadScenario(), request.Url.AbsolutePath);
                }
                catch (Exception e)
                {
                    Logger.Error("The scenario cannot be read: " + e.Message);
                }

                if (file == null || (request.HttpMethod != "GET" && request.HttpMethod != "HEAD"))
                {
                    response.StatusCode = file == null ? 404 : 405;
                    Logger.InfoFormat("[storage] {0} {1} -> {2}", request.HttpMethod, request.Url.AbsolutePath, response.StatusCode);
                    response.Close();
                    return;
                }

                var length = new FileInfo(file).Length;
                long from = 0, to = length - 1;
                var match = range == null ? null : Regex.Match(range, @"bytes=(\d*)-(\d*)");
                if (match != null && match.Success)
                {
                    if (match.Groups[1].Value.Length > 0)
                    {
                        from = long.Parse(match.Groups[1].Value);
                        if (match.Groups[2].Value.Length > 0)
                        {
                            to = Math.Min(long.Parse(match.Groups[2].Value), length - 1);
                        }
                    }
                    else if (match.Groups[2].Value.Length > 0)
                    {
                        from = Math.Max(0, length - long.Parse(match.Groups[2].Value));
                    }
                    if (from >= length || from > to)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + length);
                        Logger.InfoFormat("[storage] {0} {1} ({2}) {3} -> 416", request.HttpMethod, request.Url.AbsolutePath, Path.GetFileName(file), range);
                        response.Close();
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, to, length));
                }

                response.ContentType = ContentType(file);
                response.AddHeader("Accept-Ranges", "bytes");
                response.ContentLength64 = to - from + 1;
                Logger.InfoFormat("[storage] {0} {1} ({2}) {3} -> {4}, {5} byte(s)", request.HttpMethod, request.Url.AbsolutePath, Path.GetFileName(file),
                    range ?? "whole file", response.StatusCode, to - from + 1);
                if (request.HttpMethod == "GET")
                {
                    using (var stream = File.OpenRead(file))
                    {
                        stream.Position = from;
                        var buffer = new byte[65536];
                        var left = to - from + 1;
                        while (left > 0)
                        {
                            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                            if (read <= 0)
                            {
                                break;
                            }
                            response.OutputStream.Write(buffer, 0, read);
                            left -= read;
                        }
                    }
                }
                response.Close();
            }
            catch (Exception e)
            {
                Logger.Warn(string.Format("[storage] {0} {1} failed: {2}", request.HttpMethod, request.Url.AbsolutePath, e.Message));
                try
                {
                    response.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        private static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".mp4":
                case ".m4v": return "video/mp4";
                case ".webm": return "video/webm";
                case ".mov": return "video/quicktime";
                case ".zip": return "application/zip";
                case ".html":
                case ".htm": return "text/html";
                default: return "application/octet-stream";
            }
        }

        public void Dispose()
        {
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
