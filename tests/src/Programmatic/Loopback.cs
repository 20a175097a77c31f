/*
 * Serves canned HTTP bodies to tests on a free loopback port. Answer registers one body per path.
 * A background thread records each request body and then answers, and Dispose closes the listener,
 * which ends that thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Tests.Programmatic
{
    /// <summary>A loopback HttpListener answering each path with a fixed body and keeping the bodies it was sent.</summary>
    public sealed class Loopback : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> answers = new Dictionary<string, string>();
        public readonly List<string> Received = new List<string>();
        public readonly string Url;

        public Loopback()
        {
            Url = "http://127.0.0.1:" + Harness.FreePort();
            // HttpListener prefixes must end in a slash; this one covers every path under the
            // port.
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Loopback Answer(string path, string body)
        {
            answers[path] = body;
            return this;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once the listener is closed, and the catch ends the thread.
                try { context = listener.GetContext(); } catch { return; }
                using (var reader = new StreamReader(context.Request.InputStream))
                    lock (Received) Received.Add(reader.ReadToEnd());
                string body;
                // Lookup uses only the path, so the query is ignored. An unknown path gets 404 and
                // an empty body.
                context.Response.StatusCode = answers.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
