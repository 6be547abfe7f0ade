/*
 * Shown to a user who is not signed in, offering login or registration. Login starts
 * LoginActivity, and register opens AccessChooserFragment tagged ACCESS. OnPause closes this
 * screen unless that fragment is present.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantsNoLoginActivity : BaseActivity
    {
        Button buttonLogin;
        Button buttonRegister;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();
            // The layout is set here, after base.SetupUI, rather than in OnCreate, so the view
            // lookups below work only because they follow this call.
            SetContentView(Resource.Layout.PlantsNoLoginActivity);
            Title = Resources.GetString(Resource.String.message_not_logged_in);
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);
            buttonLogin = FindViewById<Button>(Resource.Id.login);
            buttonRegister = FindViewById<Button>(Resource.Id.register);
            buttonLogin.Click += HandleLoginClick;
            buttonRegister.Click += HandleRegisterClick;
        }

        private void HandleLoginClick(object sender, System.EventArgs e)
        {
            StartActivity(new Intent(this, typeof(LoginActivity)));
        }

        private void HandleRegisterClick(object sender, System.EventArgs e)
        {
            // The ACCESS tag is what OnPause looks up. If it changed here but not there, this
            // screen would finish behind the sheet.
            new AccessChooserFragment().Show(SupportFragmentManager, "ACCESS");
        }

        /// <summary>
        /// Finishing on pause removes this screen once another activity covers it, so returning
        /// from login does not land here again. While the sheet is up its sign-in answers here, so
        /// it stays.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            if (SupportFragmentManager.FindFragmentByTag("ACCESS") == null)
                Finish();
        }
    }
}
