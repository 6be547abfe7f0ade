/*
 * Shows the news web page under a toolbar, running the clean-news.js asset in each loaded page
 * through FinderWebViewClient. The web view stays hidden behind a progress bar until the first
 * page finishes, and the toolbar's home button steps back through web history before closing the
 * screen.
 */
using System;
using System.IO;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using LantaTix.Common;
using AndroidX.AppCompat.App;

namespace LantaTix
{
    [Android.App.Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class NewsActivity : AppCompatActivity
    {
        private WebView webview;
        private FinderWebViewClient webviewClient;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_webview);

            Title = Resources.GetString(Resource.String.tab_news);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);

            string js = null;
            // The whole asset is read before the page loads; a missing asset throws here.
            using (var reader = new StreamReader(this.Assets.Open("clean-news.js")))
            {
                js = reader.ReadToEnd();
            }

            webviewClient = new FinderWebViewClient(this, js);
            webviewClient.Loaded += (sender, eventArgs) =>
            {
                // Runs once, on the first finished page; later navigation leaves the web view
                // visible.
                FindViewById<ProgressBar>(Resource.Id.progress).Visibility = Android.Views.ViewStates.Gone;
                webview.Visibility = Android.Views.ViewStates.Visible;
            };

            var url = LanviVex.GetNewsUrl();

            webview = FindViewById<WebView>(Resource.Id.web);
            // Kept hidden until Loaded so the page is not seen before the script has been sent to
            // it.
            webview.Visibility = Android.Views.ViewStates.Invisible;
            webview.LoadUrl(url);
            webview.Settings.JavaScriptEnabled = true;
            webview.SetWebViewClient(webviewClient);
            // With this listener, PDF links open in an external viewer.
            webview.SetDownloadListener(webviewClient);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // Home goes to the previous web page when there is one and closes the activity
                // only from the first page.
                if (webview.CanGoBack())
                {
                    webview.GoBack();
                }
                else
                {
                    Finish();
                }
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
