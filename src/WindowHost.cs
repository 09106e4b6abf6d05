using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class WindowHost {
    [DllImport("shell32.dll", CharSet=CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    static bool IsLocal(Uri origin, string value) {
        Uri u; return Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttp && u.Host == "127.0.0.1" && u.Port == origin.Port && string.IsNullOrEmpty(u.UserInfo);
    }
    static void External(string value, bool userInitiated) {
        Uri u;
        // Values that are not user-initiated, cannot be parsed, or use a scheme other than https
        // or mailto are dropped silently.
        if(!userInitiated || !Uri.TryCreate(value, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != "mailto")) return;
        try{ Process.Start(new ProcessStartInfo(u.AbsoluteUri){ UseShellExecute=true }); }catch(Exception){}
    }
    static void Identify(IntPtr hwnd) {
        try {
            // BaseDirectory ends with a separator, so trimming it first makes GetDirectoryName
            // return the parent of the application folder instead of the folder itself.
            string root=Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string executable=Path.Combine(root, "ALNOVIA-Labels.exe");
            // The window handle is passed as an invariant-culture decimal; the started process is
            // disposed at once without waiting, and every error is ignored.
            ProcessStartInfo info=new ProcessStartInfo(executable, "--identify window "+hwnd.ToInt64().ToString(System.Globalization.CultureInfo.InvariantCulture));
            info.UseShellExecute=false; info.CreateNoWindow=true;
            using(Process identity=Process.Start(info)){}
        } catch(Exception){}
    }
    [STAThread]
    static int Main(string[] args) {
        Uri url;
        // The path must be the fixed prefix followed by exactly 43 characters from letters,
        // digits, underscore and hyphen, with no query or fragment; anything else returns 2.
        if(args.Length!=3 || !Uri.TryCreate(args[0], UriKind.Absolute, out url) || !IsLocal(url,args[0]) || !string.IsNullOrEmpty(url.Query+url.Fragment) || !Regex.IsMatch(url.AbsolutePath,"^/_alnovia_labels_open/[A-Za-z0-9_-]{43}$")) { Console.Error.WriteLine("ALNOVIA-Labels window: invalid local startup arguments."); return 2; }
        int pid;
        if(!int.TryParse(args[2],out pid) || !Path.IsPathRooted(args[1])) { Console.Error.WriteLine("ALNOVIA-Labels window: invalid engine or profile."); return 2; }
        // GetProcessById throws when no process has that id, which falls into the catch and
        // returns 4.
        try { using(Process engine=Process.GetProcessById(pid)) { return Run(url,args[1],engine); } }
          catch(Exception e) { Console.Error.WriteLine("ALNOVIA-Labels window: "+e.GetType().Name+" / "+Marshal.GetHRForException(e).ToString("X8")); return 4; }
    }
    static int Run(Uri url, string profile, Process engine) {
        SetCurrentProcessExplicitAppUserModelID("Belremex.ALNOVIA.Labels");
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        int result=0; bool loaded=false;
        using(Form window=new Form()) using(WebView2 view=new WebView2()) using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer()) using(Icon appIcon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)) {
            window.Text="ALNOVIA-Labels"; window.Icon=appIcon; window.StartPosition=FormStartPosition.CenterScreen; window.MinimumSize=new System.Drawing.Size(900,650); window.Size=new System.Drawing.Size(1360,880);
            view.Dock=DockStyle.Fill; window.Controls.Add(view);
            var started=Stopwatch.StartNew();
            timer.Interval=500;
            // If the engine process has exited, the window closes and result stays 0; otherwise,
            // if no navigation has succeeded after 45 seconds, result becomes 6.
            timer.Tick+=delegate {
                if(engine.HasExited) window.Close();
                else if(!loaded && started.Elapsed.TotalSeconds>45) { Console.Error.WriteLine("ALNOVIA-Labels window: WebView2 startup timed out."); result=6; window.Close(); }
            };
            window.Shown+= async delegate {
                try {
                    Identify(window.Handle);
                    timer.Start();
                    CoreWebView2Environment env=await CoreWebView2Environment.CreateAsync(null, profile);
                    await view.EnsureCoreWebView2Async(env);
                    // The timer may close the window while the awaits are pending, so the handler
                    // stops before it touches disposed controls.
                    if(window.IsDisposed) return;
                    var core=view.CoreWebView2;
                    // Host objects and web messages are turned off, so page script has no route
                    // into this process.
                    core.Settings.AreHostObjectsAllowed=false; core.Settings.IsWebMessageEnabled=false;
                    core.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs e) { if(IsLocal(url,e.Uri)) return; e.Cancel=true; External(e.Uri,e.IsUserInitiated); };
                    core.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled=true; External(e.Uri,e.IsUserInitiated); };
                    // Only the first completion counts: a failure sets 5 and closes the window,
                    // and once loaded is set, later navigations are ignored here.
                    core.NavigationCompleted += delegate(object o, CoreWebView2NavigationCompletedEventArgs e) { if(loaded) return; if(!e.IsSuccess) { Console.Error.WriteLine("ALNOVIA-Labels window: navigation failed: "+e.WebErrorStatus); result=5; window.Close(); } else { loaded=true; Console.WriteLine("ALNOVIA-Labels WebView2 desktop window ready."); } };
                    core.Navigate(url.AbsoluteUri);
                } catch(Exception e) { Console.Error.WriteLine("ALNOVIA-Labels WebView2: "+e.GetType().Name+" / "+Marshal.GetHRForException(e).ToString("X8")); result=4; if(!window.IsDisposed) window.Close(); }
            };
            Application.Run(window);
        }
        return result;
    }
}
