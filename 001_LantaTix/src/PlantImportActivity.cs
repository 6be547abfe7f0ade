/*
 * Imports a plant from a QR code. The scan button launches the ZXing scanner intent. A successful
 * result is Base64-decoded, restored into a newly created plant, and the activity then closes.
 * When the scanner cannot be started, the button is disabled and a warning view is shown instead.
 */
using System;
using System.Text;
using Android.App;
using Android.Views;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.OS;
using Android.Widget;
using Android.Content;
using Android.Support.Design.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace LantaTix
{
	[Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class PlantImportActivity : AppCompatActivity
	{
        const int RESULT_SCAN = 1;
        private Toolbar toolbar;
        private Button scan;
        private View warn;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.SetContentView(Resource.Layout.PlantImportActivity);
            this.SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                this.Finish();
                return true;
            }
            
            return base.OnOptionsItemSelected(item);
        }

        protected override async void OnActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only the scan request is handled. A cancelled scan leaves the activity open with
            // nothing created.
            if (requestCode == RESULT_SCAN)
            {
                if (resultCode == Android.App.Result.Ok)
                {
                    // The scanned text is Base64; it is decoded before the plant is created,
                    // and a malformed value is ignored.
                    var scanData = data.GetStringExtra("SCAN_RESULT");
                    byte[] scanBytes;
                    try
                    {
                        scanBytes = Convert.FromBase64String(scanData);
                    }
                    catch (FormatException)
                    {
                        return;
                    }

                    using (var platform = new Platform(this))
                    {
                        using (var db = platform.GetDatabase())
                        {
                            // The count is read before the plant is created, and it fills the
                            // localized default name. For example, with 2 existing plants the
                            // format string receives 2.
                            var n = await db.GetPlantsCount();
                            var plant = await db.CreatePlant(null, string.Format(this.Resources.GetString(Resource.String.account_devices_import_default_name), n));

                            // The decoded bytes are restored into the plant just created, and the
                            // activity closes only after restoring completes.
                            await PlantSupport.RestorePlant(platform, plant, scanBytes);

                            this.Finish();
                        }
                    }
                }
            }
        }

        private void SetupUI()
		{
            this.Title = this.Resources.GetString(Resource.String.account_devices_import_title);
            this.toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            this.warn = FindViewById<View>(Resource.Id.warn);
            this.scan = FindViewById<Button>(Resource.Id.scan);
            this.scan.Click += HandleScanClick;

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, this.toolbar, this.Title);
        }

        void HandleScanClick(object sender, EventArgs e)
        {
            // The action string and SCAN_MODE extra follow the ZXing scanner's intent interface,
            // limiting scanning to QR codes.
            var intent = new Intent("com.google.zxing.client.android.SCAN");
            intent.PutExtra("SCAN_MODE", "QR_CODE_MODE");

            try
            {
                this.StartActivityForResult(intent, RESULT_SCAN);
            }
            catch
            {
                scan.Enabled = false;
                warn.Visibility = ViewStates.Visible;
            }
        }
	}
}
