/*
 * Hosts a WebView in a window and drives it with one-line text commands that arrive on standard
 * input or from the window's buttons. Two background threads share a blocking queue: one reads
 * stdin lines into it, and the other passes each queued command to the GTK thread with
 * Application.Invoke, then waits on a ManualResetEvent until that call finishes. The same loop
 * steps an active fade, which Fade starts by recording a target, duration and start time and which
 * HandleFading advances from the elapsed time. Script commands are put back in the queue while the
 * page is still loading.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using Gtk;
using WebKit;

public partial class MainWindow: Gtk.Window
{
    WebView webView;
    bool debug; // whether in debug (standalone test) mode or not.
    
    /// <summary>
    /// HandleFading only acts on a target of exactly 1 or 0, and HandleCommand only ever passes
    /// those two values to Fade.
    /// </summary>
    double fadeTarget = 1.0; // Used for the fading out (0) or in (1).
    int fadeDuration = 1000; // in ms
    bool fading = false; // set to true when a fade has been called  via HandleCommand.
    /// <summary>
    /// The time elapsed since this, divided by fadeDuration, gives the fraction of the fade that is
    /// done.
    /// </summary>
    DateTime fadeStartTime = DateTime.Now;

    // Holds commands coming via stdin in the same (ordered) way they arrive. Workarounds for GTK threading "issues".
    BlockingCollection<string> commandsQueue = new BlockingCollection<string>(); 

    // Aids with synchronizing commands from stdin -- which calls HandleCommand which in turn uses the Gtk Desktop Invocation  (Application.Invoke) to ensure it 
    // runs synchronously in the desktop's UI thread. Needs to be thread-synchronized when you manipulate parameters of the fade.
    ManualResetEvent invokeBlocker = new ManualResetEvent(false); 
    
	/// <summary>
	/// The fields are assigned before either thread starts because both loops read webView and
	/// debug. Main constructs the window with true, so debug messages are printed.
	/// </summary>
	public MainWindow (WebView webview, bool isDebugMode): base (Gtk.WindowType.Toplevel)
	{	
		this.Build ();
       
        webView = webview;
        debug = isDebugMode;

        // Background threads do not keep the process alive once Application.Run returns.
        Thread inputThread = new Thread(new ThreadStart(() => ProcessStandardInput()));
        inputThread.IsBackground = true;
        inputThread.Start();

        Thread mainLoopThread = new Thread( new ThreadStart(()=> MainLoop()));
        mainLoopThread.IsBackground=true;
        mainLoopThread.Start();
	}


    // General logging method. Could expand to log to file, etc.
    public void Log(string message)
    {
        Console.Out.WriteLine( message);
    }

    public void LogIfDebug(string message)
    {
        if(debug){
            Console.Out.WriteLine(message);
        }
    }


    /// <summary>
    /// Run's the main loop.
    /// </summary>
    public void MainLoop()
    {
        // The try wraps the whole loop, so an exception that escapes from it ends the loop and its
        // thread; HandleCommand catches its own exceptions, but HandleFading does not.
        try
        {
            while(true)
            {
                // Process all of the commands in the queue.
                if(commandsQueue.Count>0)
                {
                    // Only one command is taken per pass, so a batch of queued commands is worked
                    // through at about one every 33 ms.
                    string command=commandsQueue.Take();

                    // Reset comes before Invoke so the Set from the GTK thread cannot be lost, and
                    // WaitOne keeps the next Invoke from being queued until this one has run;
                    // commands and fade steps therefore never overlap and run in queue order.
                    invokeBlocker.Reset(); // block until the command has been processed.
                    Application.Invoke(delegate{
                        HandleCommand(command);
                        invokeBlocker.Set(); // unblock.
                    });
                    invokeBlocker.WaitOne();
                }

                // handle the control loop
                if(fading)
                {
                   
                    invokeBlocker.Reset(); // block until the Fade has been handled.
                    Application.Invoke(delegate{
                        HandleFading();
                        invokeBlocker.Set(); // unblock.
                    });
                    invokeBlocker.WaitOne();
                    
                }

                // This sets the pace for both commands and fade steps, about 30 passes a second.
                Thread.Sleep(33); // Doesn't need to run excessively fast
            }
        }
        catch(Exception ex)
        {
            LogIfDebug("LinuxBrowser Exception: " + ex.Message);
        }
    }  

    public void ProcessStandardInput()
    {
        while(true)
        {
            // ReadLine blocks this thread until a full line or end of input arrives.
            string command=Console.ReadLine();
            if(command==null) return; // end of input: no more commands will come
            // Blank and whitespace-only lines are dropped without logging.
            if(!string.IsNullOrWhiteSpace(command)){
                commandsQueue.Add(command); // don't directly run commands, so a test may batch them (the stdin buffer doesn't trigger in some situations)
                LogIfDebug("Received and queued the following command: " + command);
            }
        }
    }  

    /// <summary>
    /// Runs on the GTK thread. The first space-separated token, compared case-insensitively, picks
    /// the action; unknown commands are ignored, and any exception is logged only in debug mode.
    /// </summary>
    public void HandleCommand(string command)
    {
        try
        {
            // Split keeps empty tokens, so "loadurl  x" with two spaces gives an empty args[1].
            string[] args=command.Split(' ');  
            switch(args[0].ToLower())
            {
                case "hide":
                    Hide();
                    break;
                case "show":
                    Show();
                    break;
                case "loadurl":
                    if(args.Length>1){
                        string url=args[1];
                        webView.LoadUri(url);
                    }else{
                        LogIfDebug("Error: the loadurl command requires a URL as parameter");
                    }
                    break;
                // While the page is loading, the command goes to the back of the queue and is
                // tried again on a later pass, with no limit on retries.
                case "play":
                    if(!webView.IsLoading)
                    {
                        webView.RunJavascript("play()");
                    }else{
                        LogIfDebug("Layout was not ready to run script 'play'. Trying next frame. Loading: "+webView.IsLoading);
                        commandsQueue.Add("play"); // retry next frame
                    }
                    break;
                case "stop":
                    if(!webView.IsLoading)
                    {
                        webView.RunJavascript("stop()");
                    }else{
                        LogIfDebug("Layout was not ready to run script 'stop'. Trying next frame. Loading: "+webView.IsLoading);
                        commandsQueue.Add("stop"); // retry next frame
                    }
                    break;
                case "pause":
                    if(!webView.IsLoading)
                    {
                        webView.RunJavascript("pause()");
                    }else{
                        LogIfDebug("Layout was not ready to run script 'pause'. Trying next frame. Loading: "+webView.IsLoading);
                        commandsQueue.Add("pause"); // retry next frame
                    }
                    break;
                case "isready":
                    if(!webView.IsLoading)
                    {
                        // Only the page title is reported, on its own output line prefixed with
                        // IsReady_ReturnValue, so a parent process can read it from stdout.
                        string isReadyReturnValue=CheckIfDesignIsReady();
                        Log( "IsReady_ReturnValue " + isReadyReturnValue);
                    }else{
                        LogIfDebug("Layout was not ready to run script 'isReady'. Trying next frame. Loading: "+webView.IsLoading);
                        commandsQueue.Add("isReady"); // retry next frame
                    }
                break;
                case "javascript":
                    // The leading space is kept, e.g. "javascript play()" runs " play()".
                    string javascript=command.Substring(args[0].Length); // original case, in case of must-be-case-sensitive javascript
                    if(!webView.IsLoading)
                    {
                        webView.RunJavascript(javascript);
                    }else{
                        LogIfDebug("Layout was not ready to run script 'javascript'. Trying next frame. Loading: "+webView.IsLoading);
                        // The whole original line is requeued so the script text survives the
                        // retry.
                        commandsQueue.Add(command); // retry next frame
                    }
                break;
                 // fadein and fadeout differ only in the target passed to Fade; any integer
                 // parses, including zero or negative values.
                 case "fadein":
                    if(args.Length>1){
                        string duration=args[1];
                        int durationInt=0;
                        if(!int.TryParse(duration, out durationInt)){
                            LogIfDebug("Error: the fadein command's duration parameter must be an integer.");
                        }else{
                            LogIfDebug("Fading in over a duration of "+ durationInt + " ms.");
                            Fade(durationInt, 1);
                        }
                    }else{
                        LogIfDebug("Error: the fadein command requires a duration (ms) as parameter.");
                    }
                    break;
                case "fadeout":
                    if(args.Length>1){
                        string duration=args[1];
                        int durationInt=0;
                        if(!int.TryParse(duration, out durationInt)){
                            LogIfDebug("Error: the fadeout command's duration parameter must be an integer.");
                        }else{
                            LogIfDebug("Fading out over a duration of "+ durationInt + " ms.");
                            Fade(durationInt, 0);
                        }
                    }else{
                        LogIfDebug("Error: the fadeout command requires a duration (ms) as parameter.");
                    }
                    break;
                case "reposition":
                    // Exactly five tokens are required, e.g. "reposition 30 50 400 300" moves to
                    // (30,50) and resizes to 400×300.
                    if(args.Length==5){
                        string x=args[1];
                        string y=args[2];
                        string w=args[3];
                        string h=args[4];
                        int xInt=0;
                        int yInt=0;
                        int wInt=0;
                        int hInt=0;
                        if(!int.TryParse(x,out xInt) || 
                            !int.TryParse(y,out yInt) ||
                            !int.TryParse(w,out wInt) || 
                            !int.TryParse(h,out hInt)){
                            LogIfDebug("Error: the reposition command's 4 parameters must be an integer.");
                        }else{
                            
                            
                            LogIfDebug(string.Format("Repositioning  to {0} {1} {2} {3}...", xInt, yInt, wInt, hInt));
                            Move (xInt, yInt);
                            Resize (wInt, hInt);
                            LogIfDebug("Repositioning done.");
                            int positionXBecauseWeCantPassItIn;
                            int positionYBecauseWeCantPassItIn;
                            // The position is read back and printed on every reposition, debug or
                            // not. The width and height printed are WidthRequest and
                            // HeightRequest, not the values passed to Resize.
                            this.GetPosition(out positionXBecauseWeCantPassItIn, out positionYBecauseWeCantPassItIn);
                            Console.WriteLine (string.Format("Visibility: {0}, Opacity: {1}. Position: {2} {3} {4} {5}.", Visible, Opacity, positionXBecauseWeCantPassItIn, positionYBecauseWeCantPassItIn, WidthRequest, HeightRequest));
                        }


                    }else{
                        LogIfDebug("Error: the reposition command requires 4 parameters: X, Y, Width, Height");
                    }
                    break;
                case "exit":
                    // Destroying the window raises Destroyed, whose handler in Main calls
                    // Application.Quit.
                    Destroy();
                    break;
                default:
                    break;
            }
        }
        catch(Exception ex)
        {
           LogIfDebug("LinuxBrowser Exception: " +ex.Message);
        }
    }

    /// <summary>
    /// Called on the GTK thread once per loop pass while fading is set, and sets Opacity from the
    /// elapsed fraction.
    /// </summary>
    public void HandleFading()
    {
        // If I'm fading, update progress.
        if(fading)
        {
            // E.g. "fadeout 2000" with 500 ms elapsed gives 0.25, so Opacity becomes 1 - 0.25 =
            // 0.75.
            double percentComplete = (DateTime.Now - fadeStartTime).TotalMilliseconds / fadeDuration;
            // The fraction is held at 1 so the final step lands exactly on the target opacity and
            // later passes skip this method's work.
            if(percentComplete>=1)
            {
                LogIfDebug("Fading complete");
                fading=false;
                percentComplete=1;
            }

            if(fadeTarget==1)
            {
                Opacity=percentComplete;
            }else if(fadeTarget==0){
                Opacity=1-percentComplete;
            }

            // A fade-in shows the window as soon as any opacity is reached, because in slave mode
            // Main leaves it at opacity 0 and hidden.
            if(Opacity>0 && fadeTarget==1){
                Show();
            }


            // Opacity reaches exactly 0 only on the clamped last step, after which the window is
            // hidden.
            if(Opacity==0 && fadeTarget==0){
                Console.WriteLine("Done fading out. Hiding window");
                Hide();
            }
        }
    }


    // Set fade duration, opacity target
    protected void Fade(int durationMs, double opacityTarget)
    {
        // A new fade replaces a running one. Because HandleFading derives opacity from the elapsed
        // fraction alone, the next step jumps to the start of the ramp (0 for fade in, 1 for fade
        // out) rather than continuing from the current opacity.
        fadeTarget =opacityTarget;
        fadeDuration=durationMs;
        fadeStartTime=DateTime.Now;
        fading=true;
    }


    /// <summary>
    /// Setting RetVal to true marks the delete event as handled, and Quit ends Application.Run.
    /// </summary>
    protected void OnDeleteEvent (object sender, DeleteEventArgs a)
	{
		Application.Quit ();
		a.RetVal = true;
	}
	
    /// <summary>
    /// The button handlers enqueue the same text a stdin line would, so button actions are ordered
    /// with stdin commands and use the same retry rules.
    /// </summary>
    protected void OnBtnPlayClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("play");
    }

    protected void onBtnStopClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("stop");
    }

    protected void OnBtnPauseClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("pause");
    }

    protected void OnBtnFadeOutClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("fadeout 2000");
    }

    protected void OnBtnFadeInClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("fadein 2000");
    }

    protected void OnBtnQuitClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("exit");
    }

    protected void OnBtnGetHandleClicked (object sender, EventArgs e)
    {

        // Runs directly on the GTK thread rather than through the queue. The window handle is
        // shown in decimal and in hexadecimal padded to at least two digits.
        MessageDialog dialog=new MessageDialog(null, DialogFlags.Modal, MessageType.Info, ButtonsType.Ok, this.Handle.ToInt64().ToString()+ " (0x"+this.Handle.ToInt64().ToString("x2")+")");
        dialog.Run();
        dialog.Destroy();
    }

    protected void OnBtnMoveClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("reposition 30 50 400 300");
    }


    // internal command-testing call to make it easier during dev.
    public void QueueInitialFadeOut()
    {
        // Queues the same command as the fade-out button.
        commandsQueue.Add("fadeout 2000");
    }


    protected void OnBtnIsReadyClicked (object sender, EventArgs e)
    {
        commandsQueue.Add("isReady");
    }

    /// <summary>
    /// Called from HandleCommand on the GTK thread. It makes up to 10 checks, sleeping 20 ms and
    /// then running pending GTK events between checks so a title set by the page can arrive.
    /// </summary>
    private string CheckIfDesignIsReady()
    {
        int maxRetries=10;
        while(maxRetries>0)
        {
            maxRetries--;
            string title=webView.Title;
            // E.g. a title "Ready: slide 3" gives "ready", and the whole original title is
            // returned.
            string commandToCheck=title==null ? "" : title.Split(':')[0].ToLower().Trim();
            if(commandToCheck=="ready" || commandToCheck =="skip" || commandToCheck=="wait")
            {
                return title; // as we don't pass the return value of IsReady() directly
            }
            Thread.Sleep(20);
            while(Application.EventsPending()) Application.RunIteration(); // let the page's title change reach us
        }
        // Returned after all 10 checks pass without a ready, skip or wait title, roughly 200 ms
        // plus the time spent on events.
        return "failure"; // as we don't pass the return value of IsReady() directly
    }
}
