/*
 * Wraps a Chromium browser in a WinForms control: the browser is created once the window handle
 * exists, and page loads and scripts go to its main frame.
 */
using System;
using System.Windows.Forms;
using Xilium.CefGlue;

namespace TorroRen.Client.CEF
{
    /// <summary>
    /// A control hosting a Chromium Embedded browser: the browser is created in the control's window
    /// once it has one, which BrowserCreated reports.
    /// </summary>
    public class CefWebBrowser : Control
    {
        private CefBrowser _browser;

        public event EventHandler<CreatedEventArgs> BrowserCreated;

        public bool IsLoading => _browser != null && _browser.IsLoading;

        public string Title => _browser?.Title;

        /// <summary>
        /// Before the handle exists there is no browser, so the URL is dropped rather than queued;
        /// callers wait for BrowserCreated.
        /// </summary>
        public void LoadUrl(string url)
        {
            _browser?.GetMainFrame().LoadUrl(url);
        }

        public void ExecuteJavaScript(string code)
        {
            _browser?.GetMainFrame().ExecuteJavaScript(code, "about:blank", 0);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            _browser = CefBrowser.Create(Handle, "about:blank");
            BrowserCreated?.Invoke(this, new CreatedEventArgs(Handle));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Nulling the field turns later LoadUrl and ExecuteJavaScript calls into no-ops.
                _browser?.Close();
                _browser = null;
            }

            base.Dispose(disposing);
        }
    }
}
