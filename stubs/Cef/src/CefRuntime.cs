// Stand-in for the Chromium Embedded Framework runtime as the player uses it through Xilium.CefGlue: CEF's
// native renderer (libcef) is served by no package registry. Only the members the player calls: the
// runtime's initialised flag, and a browser bound to a window whose main frame loads a URL and runs script,
// with its loading state and page title. It renders nothing and runs no script: loading a file:// page
// reads the file and takes its <title>; any other URL (no network is used) becomes the title itself.
namespace Xilium.CefGlue
{
    public static class CefRuntime
    {
        public static bool IsInitialized { get; private set; }

        public static void Initialize()
        {
            IsInitialized = true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
