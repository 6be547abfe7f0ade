using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

using LantaTix.Common;

namespace LantaTix
{
    /// <summary>
    /// Entry screen for choosing between login and registration. It finishes itself when paused, so
    /// it never stays in the back stack, unless the registration sheet is up.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/LantaTix")]
    public class RegisterSignInChooserActivity : BaseActivity
    {
        private Button buttonLogin;
        private Button buttonRegister;


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetupUI();
        }


        /// <summary>
        /// The toolbar Up arrow closes this screen instead of navigating up.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == global::Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }



        /// <summary>
        /// The content view is set here rather than in OnCreate, and base.SetupUI runs first.
        /// </summary>
        protected override void SetupUI()
        {
            base.SetupUI();

            SetContentView(Resource.Layout.login_user_chooser);
            Title = Resources.GetString(Resource.String.tc_action_login);

            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);

            FindViewById<TextView>(Resource.Id.title).Text = GetString(Resource.String.manage_hello_title);

            buttonLogin = FindViewById<Button>(Resource.Id.activityChooserButtonLogin);
            buttonRegister = FindViewById<Button>(Resource.Id.activityChooserButtonRegister);

            buttonLogin.Click += HandleLoginClick;
            buttonRegister.Click += HandleRegisterClick;
        }


        private void HandleLoginClick(object sender, System.EventArgs e)
        {
            StartActivity(new Intent(this, typeof(LoginActivity)));
        }


        /// <summary>
        /// Registration goes through a dialog fragment tagged "ACCESS".
        /// </summary>
        private void HandleRegisterClick(object sender, System.EventArgs e)
        {
            new AccessChooserFragment().Show(SupportFragmentManager, "ACCESS");
        }


        /// <summary>
        /// Finishing on pause means that opening login or a dialog-launched screen removes this
        /// chooser. Back then skips it. While the sheet is up its sign-in answers here, so it stays.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            if (SupportFragmentManager.FindFragmentByTag("ACCESS") == null)
                Finish();
        }
    }
}
