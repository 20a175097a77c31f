// Stand-in for CefGlue's browser and frame (see CefRuntime.cs): a browser bound to a window handle, whose main
// frame loads pages and takes scripts; it renders nothing.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Xilium.CefGlue
{
    public sealed class CefBrowser
    {
        private readonly CefFrame _mainFrame;

        private CefBrowser()
        {
            _mainFrame = new CefFrame(this);
        }

        /// <summary>
        /// Creates a browser in the given window and loads the URL into it.
        /// </summary>
        public static CefBrowser Create(IntPtr parentHandle, string url)
        {
            if (!CefRuntime.IsInitialized)
            {
                throw new InvalidOperationException("CEF runtime is not initialized");
            }

            var browser = new CefBrowser();
            browser._mainFrame.LoadUrl(url);
            return browser;
        }

        public bool IsLoading { get; internal set; }

        public string Title { get; internal set; }

        public CefFrame GetMainFrame()
        {
            return _mainFrame;
        }

        public void Close()
        {
        }
    }

    public sealed class CefFrame
    {
        private static readonly Regex TitlePattern = new Regex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly CefBrowser _browser;

        internal CefFrame(CefBrowser browser)
        {
            _browser = browser;
        }

        public void LoadUrl(string url)
        {
            _browser.IsLoading = true;
            _browser.Title = ReadTitle(url);
            _browser.IsLoading = false;
        }

        /// <summary>
        /// The script is not run.
        /// </summary>
        public void ExecuteJavaScript(string code, string scriptUrl, int line)
        {
        }

        private static string ReadTitle(string url)
        {
            if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            // file:///path, and file:////path as a path with a leading slash appended to file:///
            var path = Uri.UnescapeDataString(url.Substring("file:".Length));
            while (path.StartsWith("//", StringComparison.Ordinal))
            {
                path = path.Substring(1);
            }

            if (!File.Exists(path))
            {
                return url;
            }

            var match = TitlePattern.Match(File.ReadAllText(path));
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : url;
        }
    }
}
