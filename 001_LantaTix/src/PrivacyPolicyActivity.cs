/*
 * Shows the privacy policy web page under a toolbar, running the clean-news.js asset in each
 * loaded page through FinderWebViewClient. A progress bar is hidden and the web view made visible
 * when the first page finishes, and the toolbar's home button steps back through web history
 * before closing the screen.
 */
using System;
using System.IO;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using LantaTix.Common;
using AndroidX.AppCompat.App;

namespace LantaTix
{
    [Android.App.Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PrivacyPolicyActivity : AppCompatActivity
    {
        private WebView webview;
        private FinderWebViewClient webviewClient;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_webview);

            Title = Resources.GetString(Resource.String.privacy_policy);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);

            string js = null;
            // The news cleanup script is applied to this page as well; the whole asset is read up
            // front and a missing asset throws.
            using (var reader = new StreamReader(this.Assets.Open("clean-news.js")))
            {
                js = reader.ReadToEnd();
            }

            webviewClient = new FinderWebViewClient(this, js);
            webviewClient.Loaded += (sender, eventArgs) =>
            {
                // Runs once, on the first finished page; later navigation does not touch the
                // progress bar again.
                FindViewById<ProgressBar>(Resource.Id.progress).Visibility = Android.Views.ViewStates.Gone;
                webview.Visibility = Android.Views.ViewStates.Visible;
            };

            webview = FindViewById<WebView>(Resource.Id.web);
            webview.LoadUrl(LanviVex.GetPrivacyPolicyUrl());
            webview.Settings.JavaScriptEnabled = true;
            // No download listener is set, so FinderWebViewClient's PDF handling is not used on
            // this screen.
            webview.SetWebViewClient(webviewClient);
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
