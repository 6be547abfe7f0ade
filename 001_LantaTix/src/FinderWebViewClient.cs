/*
 * Runs a script in each page a WebView finishes loading and reports the first finished load
 * through Loaded. The script is wrapped as one immediately invoked function. PDF downloads are
 * handed to another app, and loads that hit a certificate error are stopped.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Net.Http;
using Android.Webkit;

namespace LantaTix
{
    public class FinderWebViewClient : WebViewClient, IDownloadListener
    {
        private readonly Activity activity;
        private readonly string js;
        /// <summary>
        /// Makes Loaded fire once per instance even though OnPageFinished runs for every page.
        /// </summary>
        private bool loadedEmitted = false;

        public FinderWebViewClient(Activity activity, string js)
        {
            this.activity = activity;
            this.js = js;
        }

        public event EventHandler Loaded;

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            var bookmarklet = CreateJavascriptBookmarklet();
            if (bookmarklet != null)
            {
                // EvaluateJavascript runs asynchronously, so Loaded can fire before the script has
                // finished.
                view.EvaluateJavascript(bookmarklet, null);
                OnLoaded();
            }
            else
            {
                OnLoaded();
            }
        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            // Any certificate error cancels the load instead of proceeding.
            handler.Cancel();
        }

        protected void OnLoaded()
        {
            if (!loadedEmitted)
            {
                loadedEmitted = true;
                Loaded?.Invoke(this, EventArgs.Empty);
            }
        }

        private string CreateJavascriptBookmarklet()
        {
            if (js != null)
            {
                var n = new StringBuilder("(function() { ");
                // Lines are trimmed and joined with no separator, so each statement must end with
                // a semicolon and a line comment would swallow the rest; "a();\n  b();" becomes
                // "(function() { a();b(); })()".
                foreach (var line0 in js.Split('\n'))
                {
                    var line = line0.Trim();
                    if (!string.IsNullOrEmpty(line))
                    {
                        n.Append(line);
                    }
                }
                n.Append(" })()");
                return n.ToString();
            }
            return null;
        }

        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            // Other types are ignored; a PDF opens only if some installed app can show it.
            if (mimetype == "application/pdf")
            {
                var intent = new Intent(Intent.ActionView);
                intent.SetDataAndType(Android.Net.Uri.Parse(url), mimetype);
                // NoHistory keeps the viewer out of the back stack once the user leaves it.
                intent.SetFlags(ActivityFlags.NoHistory);

                if (intent.ResolveActivity(activity.PackageManager) != null)
                {
                    activity.StartActivity(intent);
                }
            }
        }
    }
}
