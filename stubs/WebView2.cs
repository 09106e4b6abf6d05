// Plain stand-in for the WebView2 control, whose runtime is Windows-only; other systems compile it in its place.
// It fetches the page over HTTP and shows one LinkLabel per <a href>: no scripts, no other rendering.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Status = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) { Directory.CreateDirectory(userDataFolder); return Task.FromResult(new CoreWebView2Environment()); }
    }
    public class CoreWebView2Settings { public bool AreHostObjectsAllowed, IsWebMessageEnabled; }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool IsUserInitiated, Cancel; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool IsUserInitiated, Handled; }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; public Status WebErrorStatus; }
    public class CoreWebView2 {
        readonly Control view; public readonly CoreWebView2Settings Settings=new CoreWebView2Settings();
        internal CoreWebView2(Control view) { this.view=view; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public void Navigate(string uri) { Go(uri, false); }
        async void Go(string uri, bool userInitiated) {
            await Task.Yield();
            var start=new CoreWebView2NavigationStartingEventArgs{ Uri=uri, IsUserInitiated=userInitiated }; string page=null;
            if(NavigationStarting!=null) NavigationStarting(this, start);
            var done=new CoreWebView2NavigationCompletedEventArgs{ WebErrorStatus=Status.OperationCanceled };
            if(!start.Cancel) try { page=await Task.Run(delegate { using(var client=new WebClient()) return client.DownloadString(uri); }); }
              catch(WebException e) { done.WebErrorStatus=e.Status==WebExceptionStatus.ConnectFailure ? Status.CannotConnect : Status.Unknown; }
            if(view.IsDisposed) return;
            if(page!=null) { Show(new Uri(uri), page); done.IsSuccess=true; done.WebErrorStatus=Status.Unknown; }
            if(NavigationCompleted!=null) NavigationCompleted(this, done);
        }
        void Show(Uri page, string html) {
            view.Controls.Clear(); int y=8; Uri target;
            foreach(Match m in Regex.Matches(html, "(?i)<a\\s[^>]*?href\\s*=\\s*[\"']([^\"']*)[^>]*>")) {
                if(!Uri.TryCreate(page, WebUtility.HtmlDecode(m.Groups[1].Value), out target)) continue;
                string uri=target.AbsoluteUri; bool blank=Regex.IsMatch(m.Value, "(?i)target\\s*=\\s*[\"']?_blank");
                var link=new LinkLabel{ Text=uri, AutoSize=true, Left=8, Top=y }; y+=24; view.Controls.Add(link);
                link.LinkClicked+=delegate {
                    // When no handler sets Handled, the real control opens a _blank link in a new
                    // popup window; this stub does nothing in that case.
                    if(!blank) Go(uri, true);
                    else if(NewWindowRequested!=null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs{ Uri=uri, IsUserInitiated=true });
                };
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// The environment argument is ignored here, while the real control creates its
        /// CoreWebView2 from it; this stub also never fails.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) { CoreWebView2=new CoreWebView2(this); return Task.FromResult(0); }
    }
}
