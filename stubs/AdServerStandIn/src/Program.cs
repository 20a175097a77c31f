// Stand-in for the programmatic ad servers (a generic VAST server, Hivestack, Reach); they are not rebuilt.
// On 127.0.0.1 it serves, from the media files of one folder:
//   GET|POST /vast              a VAST 3 document whose Wrapper points to /vast/inline
//   GET      /vast/inline       a VAST 3 document with one InLine ad: a linear creative listing every media file
//   POST     /reach             a Reach-style JSON answer { "ad_response": { ... } } for the next media file
//   GET      /reach/creatives   Reach-style candidate creatives { "request_processed_on": ..., "creatives": [ ... ] }
//   GET      /hivestack/creatives  Hivestack-style candidate creatives [ { "url": ... } ]
//   GET      /media/<file>      the media files themselves
//   GET      /track/<what>      impression and tracking URLs: each hit is recorded and written to the console
//   GET      /hits              the hits recorded so far, one a line
// Usage: mono AdServerStandIn.exe [port (8090)] [media folder (current folder)] [width height duration-seconds (1920 1080 15)]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace AdServerStandIn
{
    public static class Program
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".mp4", "video/mp4" }, { ".m4v", "video/mp4" }, { ".mov", "video/quicktime" }, { ".avi", "video/avi" },
            { ".mpg", "video/mpeg" }, { ".mpeg", "video/mpeg" }, { ".wmv", "video/x-ms-wmv" }, { ".webm", "video/webm" },
            { ".flv", "video/x-flv" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" },
            { ".gif", "image/gif" }, { ".html", "text/html" }
        };

        private static readonly List<string> Hits = new List<string>();
        private static string _mediaFolder;
        private static int _width = 1920, _height = 1080, _durationSeconds = 15, _nextReachFile;

        public static int Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            _mediaFolder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            if (args.Length > 4)
            {
                _width = int.Parse(args[2]);
                _height = int.Parse(args[3]);
                _durationSeconds = int.Parse(args[4]);
            }

            var listener = new HttpListener();
            // Listens only on the loopback address, so only programs on the same machine can reach
            // it, whereas the ad servers it imitates are reached over the network.
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Ad server stand-in on http://127.0.0.1:{0}/ serving {1} media file(s) from {2}", port, MediaFiles().Count, _mediaFolder);
            // Handles one request at a time on this thread, so a large media file being sent holds
            // up every other request until it is done.
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, string.Format("http://127.0.0.1:{0}", port));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0:HH:mm:ss} ERROR {1}: {2}", DateTime.Now, context.Request.Url, ex.Message);
                    Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
            }
        }

        private static void Handle(HttpListenerContext context, string baseUrl)
        {
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            Console.WriteLine("{0:HH:mm:ss} {1} {2}", DateTime.Now, context.Request.HttpMethod, context.Request.Url.PathAndQuery);
            if (path == "/vast")
                Reply(context, 200, "text/xml", Encoding.UTF8.GetBytes(WrapperVast(baseUrl)));
            else if (path == "/vast/inline")
                Reply(context, 200, "text/xml", Encoding.UTF8.GetBytes(InLineVast(baseUrl)));
            else if (path == "/reach")
                Reply(context, 200, "application/json", Encoding.UTF8.GetBytes(ReachAnswer(baseUrl)));
            else if (path == "/reach/creatives")
                Reply(context, 200, "application/json", Encoding.UTF8.GetBytes(string.Format("{{\"request_processed_on\":{0},\"creatives\":[{1}]}}",
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(), string.Join(",", MediaFiles().Select(f => "{\"copy_url\":" + Json(MediaUrl(baseUrl, f)) + "}")))));
            else if (path == "/hivestack/creatives")
                Reply(context, 200, "application/json", Encoding.UTF8.GetBytes("[" + string.Join(",", MediaFiles().Select(f => "{\"url\":" + Json(MediaUrl(baseUrl, f)) + "}")) + "]"));
            else if (path.StartsWith("/media/"))
                ServeMedia(context, Uri.UnescapeDataString(path.Substring("/media/".Length)));
            else if (path.StartsWith("/track/"))
            {
                var hit = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, context.Request.Url.PathAndQuery);
                lock (Hits)
                    Hits.Add(hit);
                Console.WriteLine("HIT " + hit);
                Reply(context, 200, "text/plain", new byte[0]);
            }
            else if (path == "/hits")
            {
                lock (Hits)
                    Reply(context, 200, "text/plain", Encoding.UTF8.GetBytes(string.Join("\n", Hits)));
            }
            else
                Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }

        private static List<string> MediaFiles()
        {
            return Directory.GetFiles(_mediaFolder).Where(f => MimeTypes.ContainsKey(Path.GetExtension(f))).OrderBy(f => f).ToList();
        }

        private static string MediaUrl(string baseUrl, string file)
        {
            return baseUrl + "/media/" + Uri.EscapeDataString(Path.GetFileName(file));
        }

        private static XElement Tracking(string baseUrl, string prefix, string vastEvent)
        {
            return new XElement("Tracking", new XAttribute("event", vastEvent), new XCData(baseUrl + "/track/" + prefix + "-" + vastEvent));
        }

        private static string WrapperVast(string baseUrl)
        {
            var doc = new XDocument(new XElement("VAST", new XAttribute("version", "3.0"),
                new XElement("Ad", new XAttribute("id", "standin-wrapper"),
                    new XElement("Wrapper",
                        new XElement("AdSystem", "AdServerStandIn"),
                        new XElement("VASTAdTagURI", new XCData(baseUrl + "/vast/inline")),
                        new XElement("Impression", new XCData(baseUrl + "/track/impression-wrapper")),
                        new XElement("Creatives", new XElement("Creative", new XElement("Linear", new XElement("TrackingEvents",
                            Tracking(baseUrl, "wrapper", "start"), Tracking(baseUrl, "wrapper", "complete")))))))));
            return doc.ToString();
        }

        private static string InLineVast(string baseUrl)
        {
            var events = new[] { "creativeView", "start", "firstQuartile", "midpoint", "thirdQuartile", "complete" };
            var doc = new XDocument(new XElement("VAST", new XAttribute("version", "3.0"),
                new XElement("Ad", new XAttribute("id", "standin-inline"),
                    new XElement("InLine",
                        new XElement("AdSystem", "AdServerStandIn"),
                        new XElement("AdTitle", "Stand-in ad"),
                        new XElement("Impression", new XAttribute("id", "standin"), new XCData(baseUrl + "/track/impression-inline")),
                        new XElement("Creatives", new XElement("Creative", new XAttribute("id", "standin-creative"),
                            new XElement("Linear",
                                new XElement("Duration", TimeSpan.FromSeconds(_durationSeconds).ToString(@"hh\:mm\:ss")),
                                new XElement("TrackingEvents", events.Select(e => Tracking(baseUrl, "inline", e))),
                                new XElement("MediaFiles", MediaFiles().Select(f => new XElement("MediaFile",
                                    new XAttribute("delivery", "progressive"), new XAttribute("type", MimeTypes[Path.GetExtension(f)]),
                                    new XAttribute("width", _width), new XAttribute("height", _height),
                                    new XAttribute("scalable", "true"), new XAttribute("maintainAspectRatio", "true"),
                                    new XCData(MediaUrl(baseUrl, f))))))))))));
            return doc.ToString();
        }

        private static string ReachAnswer(string baseUrl)
        {
            var files = MediaFiles();
            if (files.Count == 0)
                return "{}";
            var file = files[_nextReachFile++ % files.Count];
            return "{\"ad_response\":{" + string.Join(",", new[]
            {
                "\"id\":" + Json("standin-reach-" + _nextReachFile),
                "\"width\":" + _width, "\"height\":" + _height, "\"volume\":0",
                "\"asset_url\":" + Json(MediaUrl(baseUrl, file)),
                "\"display_time\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                "\"length_in_milliseconds\":" + (_durationSeconds * 1000).ToString(CultureInfo.InvariantCulture),
                "\"display_area_id\":" + Json(Guid.Empty.ToString()),
                "\"proof_of_play_url\":" + Json(baseUrl + "/track/reach-proof-of-play?ad=" + _nextReachFile),
                "\"mime_type\":" + Json(MimeTypes[Path.GetExtension(file)])
            }) + "}}";
        }

        private static void ServeMedia(HttpListenerContext context, string name)
        {
            var file = MediaFiles().FirstOrDefault(f => Path.GetFileName(f) == name);
            if (file == null)
                Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            else
                Reply(context, 200, MimeTypes[Path.GetExtension(file)], File.ReadAllBytes(file));
        }

        private static string Json(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
