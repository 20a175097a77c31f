using System;
using Gtk;
using WebKit;

namespace LinuxBrowser
{
    class LinuxBrowser
    {
        public static void Main(string[] args)
        {
            bool isDebugMode=true;
            bool isVerboseMode=false;

            if(args.Length>0)
            {
                if(args[0].Contains("slave"))
                {
                    isDebugMode=false;
                    System.Console.WriteLine("LinuxBrowser started in Slave mode");
                }else if(args[0].Contains("debug"))
                {
                    isDebugMode=true;
                    System.Console.WriteLine("LinuxBrowser started in Debug mode");
                } else if (args[0].Contains("verbose")){
                    isVerboseMode=true;
                    System.Console.WriteLine("LinuxBrowser started in Verbose mode");
                }
            }

            // Start the app
            Application.Init ();
            WebView webview=new WebView();
            ExtendedWebSettings webviewsettings=new ExtendedWebSettings();

            // Disable the page cache.
            webviewsettings.g_object_set("enable-page-cache", new GLib.Value( false ));
            // Allow access to local file system
            webviewsettings.g_object_set("allow-file-access-from-file-urls", new GLib.Value( true ));
            webview.Settings=webviewsettings;
          
            // Make the window
            MainWindow win = new MainWindow (webview, true);
            win.WidthRequest=100;
            win.HeightRequest=100;
            win.Resizable=true;
            win.Move(0,30); 
            win.Destroyed+=delegate(object sender, EventArgs e) {
                Application.Quit ();
            };
            
            // Put it on the window - in slave mode there should just be one webview on the scrolling window
            var fixedWindow=(win.Children[0] as Fixed) ;
            var scrollingWindow=(fixedWindow.Children[0] as ScrolledWindow);
            scrollingWindow.SetSizeRequest(win.WidthRequest,win.HeightRequest);
            scrollingWindow.Add(webview);
       
            if(isDebugMode)
            {
                webview.LoadUri("file:///home/user/htmlvideo/video.html");
                win.ShowAll();
            }else{
                // It should avoid having the white rectangle appear until ready.
                win.Remove(fixedWindow);
                fixedWindow.Remove(scrollingWindow);
                win.Add(scrollingWindow);

                win.Realize(); // GTK 3 applies the opacity only to a window that exists on the display
                win.Opacity=0; // Begin fully invisible
                
                win.Hide(); // Entire window hidden - but not child items - as that would prevent 'ShowAll' from showing children.
                
                scrollingWindow.Show();
                webview.Show();
               
                win.Show(); // this will get queued
            }

            Application.Run ();
        }
    }

    class ExtendedWebSettings : WebKit.Settings
    {
        // These methods rely on a protected GLib.Object method, which we are now exposing via Public.
       
        // Hack in place of the apparently-unimplemented webSettings.g_object_set("camelCaseGLibPropertyName"), which is what the GLib-sharp and webkit-sharp GLib APIs look like they were built to call:
        // e.g. web_settings.SetProperty("javascript-can-access-clipboard", new GLib.Value(true));
        public void g_object_set(string name, GLib.Value value)
        {
            base.SetProperty(name, value); // Provided via the GLib.Object class
        }

        // And similarly, for getting. Untested.
        public GLib.Value g_object_get(string name)
        {
            return base.GetProperty(name); // Provided via the GLib.Object class
        }
    }
}
