/*
 * Builds the window's widgets in code: a borderless window holding one Fixed container. In it,
 * buttons, an empty scrolled window and a scrolled log text view sit at fixed pixel coordinates.
 * The delete event and the button clicks are then wired to handler methods of the class. Build
 * must run before any widget field is used, since it creates them all, and it leaves the window
 * hidden for the caller to show.
 */
using System;
using Gtk;

partial class MainWindow: Gtk.Window
{
    /// <summary>
    /// Widget fields are all assigned in Build and stay null until it runs.
    /// </summary>
    private Fixed fixed4;
    private ScrolledWindow scrolledwindow4;
    private Button btnPlay;
    private Button btnStop;
    private Button btnPause;
    private Button btnFadeOut;
    private Button btnFadeIn;
    private Button btnGetHandle;
    private Button btnQuit;
    private ScrolledWindow scrolledWindow;
    private TextView txtLog1;
    private Button btnMove;
    private Button btnIsReady;
    private Button button1;
    /// <summary>
    /// Each widget is created, named and added to fixed4, then positioned through its FixedChild. X
    /// and Y are pixel offsets from fixed4's top-left corner.
    /// </summary>
    protected virtual void Build()
    {
        global::Stetic.Gui.Initialize(this);
        // Widget MainWindow
        this.Name = "MainWindow";
        // Catalog.GetString returns the translation from the loaded gettext catalog, or the text
        // itself when there is none.
        this.Title = global::Mono.Unix.Catalog.GetString("MainWindow");
        // With decorations off there is no title bar or border from the window manager to drag or
        // close the window by.
        this.Decorated = false;
        this.fixed4 = new global::Gtk.Fixed();
        this.fixed4.Name = "fixed4";
        // HasWindow false makes fixed4 draw on its parent's window instead of owning a GDK window
        // of its own.
        this.fixed4.HasWindow = false;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.scrolledwindow4 = new global::Gtk.ScrolledWindow();
        this.scrolledwindow4.CanFocus = true;
        this.scrolledwindow4.Name = "scrolledwindow4";
        this.fixed4.Add(this.scrolledwindow4);
        // The indexer returns the container's child record for the widget, which exists only after
        // Add, so positions are always set after adding.
        global::Gtk.Fixed.FixedChild w1 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.scrolledwindow4]));
        w1.X = 24;
        w1.Y = 42;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnPlay = new global::Gtk.Button();
        this.btnPlay.CanFocus = true;
        this.btnPlay.Name = "btnPlay";
        // An underscore in the label would mark a mnemonic key; these labels have none, so this
        // has no visible effect.
        this.btnPlay.UseUnderline = true;
        this.btnPlay.Label = global::Mono.Unix.Catalog.GetString("Play");
        this.fixed4.Add(this.btnPlay);
        global::Gtk.Fixed.FixedChild w2 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnPlay]));
        w2.X = 26;
        w2.Y = 5;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnStop = new global::Gtk.Button();
        this.btnStop.CanFocus = true;
        this.btnStop.Name = "btnStop";
        this.btnStop.UseUnderline = true;
        this.btnStop.Label = global::Mono.Unix.Catalog.GetString("Stop");
        this.fixed4.Add(this.btnStop);
        global::Gtk.Fixed.FixedChild w3 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnStop]));
        w3.X = 168;
        w3.Y = 10;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnPause = new global::Gtk.Button();
        this.btnPause.CanFocus = true;
        this.btnPause.Name = "btnPause";
        this.btnPause.UseUnderline = true;
        this.btnPause.Label = global::Mono.Unix.Catalog.GetString("Pause");
        this.fixed4.Add(this.btnPause);
        global::Gtk.Fixed.FixedChild w4 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnPause]));
        w4.X = 85;
        w4.Y = 8;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnFadeOut = new global::Gtk.Button();
        this.btnFadeOut.CanFocus = true;
        this.btnFadeOut.Name = "btnFadeOut";
        this.btnFadeOut.UseUnderline = true;
        this.btnFadeOut.Label = global::Mono.Unix.Catalog.GetString("Fade Out");
        this.fixed4.Add(this.btnFadeOut);
        global::Gtk.Fixed.FixedChild w5 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnFadeOut]));
        w5.X = 215;
        w5.Y = 14;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnFadeIn = new global::Gtk.Button();
        this.btnFadeIn.CanFocus = true;
        this.btnFadeIn.Name = "btnFadeIn";
        this.btnFadeIn.UseUnderline = true;
        this.btnFadeIn.Label = global::Mono.Unix.Catalog.GetString("Fade In");
        this.fixed4.Add(this.btnFadeIn);
        global::Gtk.Fixed.FixedChild w6 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnFadeIn]));
        w6.X = 286;
        w6.Y = 14;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnGetHandle = new global::Gtk.Button();
        this.btnGetHandle.CanFocus = true;
        this.btnGetHandle.Name = "btnGetHandle";
        this.btnGetHandle.UseUnderline = true;
        this.btnGetHandle.Label = global::Mono.Unix.Catalog.GetString("Get window handle");
        this.fixed4.Add(this.btnGetHandle);
        global::Gtk.Fixed.FixedChild w7 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnGetHandle]));
        w7.X = 341;
        w7.Y = 14;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnQuit = new global::Gtk.Button();
        this.btnQuit.CanFocus = true;
        this.btnQuit.Name = "btnQuit";
        this.btnQuit.UseUnderline = true;
        this.btnQuit.Label = global::Mono.Unix.Catalog.GetString("Quit");
        this.fixed4.Add(this.btnQuit);
        global::Gtk.Fixed.FixedChild w8 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnQuit]));
        w8.X = 475;
        w8.Y = 16;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.scrolledWindow = new global::Gtk.ScrolledWindow();
        // The 300 by 300 request placed at (120, 59) reaches (420, 359), inside the 552 by 404
        // default size.
        this.scrolledWindow.WidthRequest = 300;
        this.scrolledWindow.HeightRequest = 300;
        this.scrolledWindow.Name = "scrolledWindow";
        this.scrolledWindow.ShadowType = global::Gtk.ShadowType.In;
        // Container child scrolledWindow.Gtk.Container+ContainerChild
        this.txtLog1 = new global::Gtk.TextView();
        this.txtLog1.CanFocus = true;
        this.txtLog1.Name = "txtLog1";
        this.scrolledWindow.Add(this.txtLog1);
        this.fixed4.Add(this.scrolledWindow);
        global::Gtk.Fixed.FixedChild w10 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.scrolledWindow]));
        w10.X = 120;
        w10.Y = 59;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnMove = new global::Gtk.Button();
        this.btnMove.CanFocus = true;
        this.btnMove.Name = "btnMove";
        this.btnMove.UseUnderline = true;
        this.btnMove.Label = global::Mono.Unix.Catalog.GetString("Move");
        this.fixed4.Add(this.btnMove);
        global::Gtk.Fixed.FixedChild w11 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnMove]));
        w11.X = 512;
        w11.Y = 15;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.btnIsReady = new global::Gtk.Button();
        this.btnIsReady.CanFocus = true;
        this.btnIsReady.Name = "btnIsReady";
        this.btnIsReady.UseUnderline = true;
        this.btnIsReady.Label = global::Mono.Unix.Catalog.GetString("Test IsReady");
        this.fixed4.Add(this.btnIsReady);
        global::Gtk.Fixed.FixedChild w12 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.btnIsReady]));
        // Test IsReady at (447, 76) and Dispose at (441, 136) sit to the right of the log view,
        // whose right edge is at 420.
        w12.X = 447;
        w12.Y = 76;
        // Container child fixed4.Gtk.Fixed+FixedChild
        this.button1 = new global::Gtk.Button();
        this.button1.CanFocus = true;
        this.button1.Name = "button1";
        this.button1.UseUnderline = true;
        this.button1.Label = global::Mono.Unix.Catalog.GetString("Dispose");
        this.fixed4.Add(this.button1);
        global::Gtk.Fixed.FixedChild w13 = ((global::Gtk.Fixed.FixedChild)(this.fixed4[this.button1]));
        w13.X = 441;
        w13.Y = 136;
        // A Gtk.Window holds a single child, so every widget reaches the window through fixed4.
        this.Add(this.fixed4);
        if ((this.Child != null))
        {
            // ShowAll makes every widget inside fixed4 visible, while the window itself stays
            // hidden after the Hide call below.
            this.Child.ShowAll();
        }
        // The default size takes effect when the window is first shown.
        this.DefaultWidth = 552;
        this.DefaultHeight = 404;
        this.Hide();
        // Handlers are connected last, once every widget exists. The names must match MainWindow's
        // methods exactly, including the lowercase onBtnStopClicked, or the class does not
        // compile.
        this.DeleteEvent += new global::Gtk.DeleteEventHandler(this.OnDeleteEvent);
        this.btnMove.Clicked += new global::System.EventHandler(this.OnBtnMoveClicked);
        this.btnIsReady.Clicked += new global::System.EventHandler(this.OnBtnIsReadyClicked);
        this.btnPlay.Clicked += new global::System.EventHandler(this.OnBtnPlayClicked);
        this.btnStop.Clicked += new global::System.EventHandler(this.onBtnStopClicked);
        this.btnPause.Clicked += new global::System.EventHandler(this.OnBtnPauseClicked);
        this.btnFadeOut.Clicked += new global::System.EventHandler(this.OnBtnFadeOutClicked);
        this.btnFadeIn.Clicked += new global::System.EventHandler(this.OnBtnFadeInClicked);
        this.btnGetHandle.Clicked += new global::System.EventHandler(this.OnBtnGetHandleClicked);
        this.btnQuit.Clicked += new global::System.EventHandler(this.OnBtnQuitClicked);
    }
}
