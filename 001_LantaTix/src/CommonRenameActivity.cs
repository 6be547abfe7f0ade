/*
 * Lets the user enter or edit a device name and hands it back to the caller. The caller passes the
 * current name under Parameters.DeviceName and an IS-NEW-PLANT flag, and the flag only picks the
 * screen title. Saving from the menu returns the edited text under the same key with Result.Ok and
 * finishes. The Home button finishes without setting a result, so the caller receives the default
 * canceled result.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using System;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, WindowSoftInputMode = Android.Views.SoftInput.AdjustResize)]
    public class CommonRenameActivity : BaseActivity
    {
        EditText name;
        AndroidX.AppCompat.Widget.Toolbar toolbar;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.CommonRenameActivity);
            SetupUI();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.rename, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                // Unlike Home, save does not return true, so the base handler still runs after the
                // result has been set.
                case Resource.Id.menu_save:
                    HandleSaveClick();
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();
            toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            name = FindViewById<EditText>(Resource.Id.name);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
            // The flag defaults to false when missing, so a caller that omits it gets the rename
            // title.
            if (Intent.GetBooleanExtra("IS-NEW-PLANT", defaultValue: false))
            {
                SupportActionBar.Title = Title = Resources.GetString(Resource.String.device_name_new_title);
            }
            else
            {
                SupportActionBar.Title = Title = Resources.GetString(Resource.String.device_name_rename_title);
            }
            // Pre-fills the field with the caller's name, so saving without editing returns that
            // name unchanged.
            name.Text = Intent.GetStringExtra(Parameters.DeviceName);
        }

        void HandleSaveClick()
        {
            Intent result = new Intent();
            // The text is returned exactly as typed, with no trimming and no check for an empty
            // value.
            result.PutExtra(Parameters.DeviceName, name.Text);
            SetResult(Result.Ok, result);
            Finish();
        }
    }
}
