/*
 * Asks the platform to start a password reset for the user name that was entered. Send shows a
 * busy indicator and calls LanviVex.RequestPasswordUpdate with a Platform created for this
 * activity, which is disposed when the handler leaves its using block. It then hides the
 * indicator, shows a toast naming the user and closes the screen. The Home button closes it
 * without sending a request.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using LantaTix.Common;
using System;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode = Android.Views.SoftInput.StateHidden | Android.Views.SoftInput.AdjustPan)]
    public class ForgotPasswordActivity : BaseActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.ForgotPasswordActivity);
            Title = Resources.GetString(Resource.String.password_forgot_title);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);
            var send = FindViewById<Button>(Resource.Id.send);
            send.Click += HandleSendClick;
            SetupUI();
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        async void HandleSendClick(object sender, EventArgs e)
        {
            ShowBusy();
            // The user name is read when Send is clicked, not when the screen is created.
            string username = FindViewById<EditText>(Resource.Id.username).Text;
            using (Platform platform = new Platform(this))
            {
                ApiResult<Configuration> result = await LanviVex.RequestPasswordUpdate(platform, username);
                // The message is built before the result is checked, and a null result is treated
                // like a failed one below.
                string message = string.Format(Resources.GetString(Resource.String.password_forgot_message), username);
                HideBusy();
                if (result == null || !result.IsSuccess)
                {
                    Toast.MakeText(this, message, ToastLength.Long).Show();
                }
                else
                {
                    Toast.MakeText(this, message, ToastLength.Long).Show();
                }
                Finish();
            }
        }
    }
}
