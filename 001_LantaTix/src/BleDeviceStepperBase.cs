/*
 * Runs the shared wizard screen for Bluetooth LE device steps. It inflates the stepper layout,
 * owns a scanner helper and the Next/Back buttons, and leaves each step's drawing and scan
 * handling to subclasses. On each resume it loads the plant and device records named by the
 * launching intent (only the first time), lets the subclass redraw, rebuilds the scanner if stop
 * discarded it, and restarts scanning. Pause detaches the button handlers and pauses scanning;
 * stop disposes the scanner and aborts and clears Btm. The Show/Hide helpers switch the bottom bar
 * between Next, a progress spinner and Back.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Bluetooth.LE;
using System;
using System.Collections.Generic;
using LantaTix.Configurations;
using LantaTix.Common;
using AndroidX.Core.App;
using System.Text;
using Android.Graphics;
using System.Threading.Tasks;
using Android.Content.PM;
using Android.Runtime;
using AndroidX.AppCompat.Widget;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
	public abstract class BleDeviceStepperBase : BaseBleActivity
	{
		/// <summary>
		/// Found in SetupUI; they carry click handlers only between OnResume and OnPause.
		/// </summary>
		Button next;
		Button back;

		/// <summary>
		/// Takes the place of Next while a step is busy; ShowProgress and ShowNext swap the two.
		/// </summary>
		ProgressBar progress;
		protected Toolbar Toolbar { get; private set; }

		public Plant Plant { get; protected set; }
		public IList<Device> PlantDevices { get; protected set; }
		public DeviceInfo DeviceInfo { get; protected set; }
		public Device Device { get; protected set; }
		public Device DeviceCloneFrom { get; protected set; }

		protected BleDeviceEncoder Encoder { get; set; }
		/// <summary>
		/// Set by subclasses; OnStop aborts it and sets it to null, so a subclass has to create a
		/// new one after the activity returns.
		/// </summary>
		protected BleTransactionManager Btm { get; set; }

		/// <summary>
		/// Created by SetupBLE and dropped in OnStop; a null field means the next SetupBLE call
		/// builds and subscribes a fresh helper.
		/// </summary>
		BleScannerHelper scannerHelper;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.activity_bind);

			SetupUI();
			SetupBLE();
		}

		protected override void OnPause()
		{
			base.OnPause();
			// This pairs with the += in OnResume; without it each pause/resume cycle would add
			// another handler, and one tap would fire HandleNext several times.
			next.Click -= HandleNext;
			back.Click -= HandleBack;
			scannerHelper?.Pause();
		}

		protected override void OnStop()
		{
			base.OnStop();

			// The scanner is disposed on stop and the field is cleared, so OnResume builds a new
			// one through SetupBLE.
			scannerHelper?.Dispose();
			scannerHelper = null;

			if (Btm != null)
			{
				Btm.Abort();
				Btm = null;
			}
		}

		/// <summary>
		/// Because this is async void, the lifecycle call returns before UpdateData finishes.
		/// UpdateUI, scanner setup and AwakeDevices run only after the data has loaded, when Plant
		/// and Device are set.
		/// </summary>
		protected override async void OnResume()
		{
			base.OnResume();
			next.Click += HandleNext;
			back.Click += HandleBack;
			await UpdateData();

			UpdateUI();

			// After OnStop the helper is null, so it is rebuilt here; on the first resume,
			// OnCreate has already built it.
			if (scannerHelper == null)
			{
				SetupBLE();
			}

			if (scannerHelper != null)
			{
				// Scan(true) is called only when Resume returns true.
				if (scannerHelper.Resume())
				{
					scannerHelper.Scan(true);
				}
			}

			AwakeDevices(Device);
		}

		public override void OnBackPressed()
		{
			// Leaving through the back key or the toolbar home button reports Canceled to the
			// caller.
			SetResult(Result.Canceled);
			Finish();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
			{
				OnBackPressed();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			// Only the scanner helper's request is handled, and only the first grant result is
			// checked.
			if (requestCode == BleScannerHelper.REQUEST_PERMISSIONS)
			{
				if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
				{
					// Passing true skips CheckForPermissions because the grant has just been
					// reported.
					SetupBLE(true);
				}
				else
				{
					SetResult(Result.Canceled);
					Finish();
				}
			}
		}

		/// <summary>
		/// Can be called more than once: the helper and its ScanResultReceived subscription are
		/// created only while the field is null, so HandleScanResult is attached once per helper
		/// instance.
		/// </summary>
		protected virtual void SetupBLE(bool permissionsGranted = false)
		{
			if (scannerHelper == null)
			{
				scannerHelper = new BleScannerHelper(this);
				scannerHelper.ScanResultReceived += HandleScanResult;
			}

			// When CheckForPermissions returns false nothing more happens here;
			// OnRequestPermissionsResult calls back with true on a grant.
			if (permissionsGranted || scannerHelper.CheckForPermissions())
			{
				// A failed Setup shows a toast and ends the activity with Canceled.
				if (!scannerHelper.Setup())
				{
					Toast.MakeText(this, "This device doesn't support Bluetooth even if advertised!", ToastLength.Long).Show();
					SetResult(Result.Canceled);
					Finish();
				}
			}
		}

		protected override void SetupUI()
		{
			base.SetupUI();
			Toolbar = FindViewById<Toolbar>(Resource.Id.toolbar_actionbar);
			// Keeps the soft keyboard closed when the screen opens.
			Window.SetSoftInputMode(SoftInput.StateHidden);

			back = FindViewById<Button>(Resource.Id.button_left);
			next = FindViewById<Button>(Resource.Id.button_right);
			progress = FindViewById<ProgressBar>(Resource.Id.progress_right);
			UXUtils.SetToolbarAsDefaultSupportActionBar(this, Toolbar);
		}

		/// <summary>
		/// Loads only once: later resumes find Plant already set and skip the database.
		/// </summary>
		protected virtual async Task UpdateData()
		{
			// Load these the first time we're called
			if (Plant == null)
			{
				// The using declarations dispose both at the end of this if block, after every
				// await has finished.
				using var platform = new Platform(this);
				using var db = platform.GetDatabase();

				// A missing extra yields id 0, which is passed to LoadPlant unchanged.
				Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
				PlantDevices = await db.ListDevicesByPlant(Plant.Handle);

				var deviceId = Intent.GetIntExtra(Parameters.DeviceId, 0);
				// An id of 0 or below means no device was given, and Device stays null.
				if (deviceId > 0)
				{
					Device = await db.LoadDevice(deviceId);
				}

				// The stored device's tag takes precedence over the intent's tag; with neither,
				// DeviceInfo stays null.
				var tag = Device?.Tag ?? Intent.GetStringExtra(Parameters.DeviceTag);
				if (tag != null)
				{
					DeviceInfo = LanviVex.GetDevice(platform, tag);
				}

				// The clone source follows the same rule: it is loaded only for a positive id.
				var cloneId = Intent.GetIntExtra(Parameters.DeviceCloneId, 0);
				if (cloneId > 0)
				{
					DeviceCloneFrom = await db.LoadDevice(cloneId);
				}
			}


		}

		/// <summary>
		/// Hides Next while the spinner runs; Back is left as it is.
		/// </summary>
		protected void ShowProgress()
		{
			SetStepperVisibility(ViewStates.Visible);
			UXUtils.SetVisible(progress, true);
			UXUtils.SetVisible(next, false);
		}

		/// <summary>
		/// text is a string resource id, and null selects the default Next label. Example:
		/// ShowNext(true) shows the default label greyed out and disabled, with the inactive arrow.
		/// </summary>
		protected void ShowNext(bool isDisabled = false, int? text = null)
		{
			SetStepperVisibility(ViewStates.Visible);
			UXUtils.SetVisible(next, true);
			next.Text = Resources.GetString(text != null ? text.Value : Resource.String.wizard_next_button);
			UXUtils.SetVisible(progress, false);
			if (isDisabled)
			{
				next.Enabled = false;
				next.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(this, Resource.Color.color_screen_navigation_inactive)));
				next.SetCompoundDrawablesWithIntrinsicBounds(0, 0, Resource.Drawable.arrow_forward_inactive, 0);
			}
			else
			{
				next.Enabled = true;
				next.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(this, Resource.Color.color_screen_navigation_active)));
				next.SetCompoundDrawablesWithIntrinsicBounds(0, 0, Resource.Drawable.arrow_forward, 0);
			}
		}

		protected void ShowBack(bool isDisabled = false, int? text = null)
		{
			SetStepperVisibility(ViewStates.Visible);
			UXUtils.SetVisible(back, true);
			back.Text = Resources.GetString(text != null ? text.Value : Resource.String.wizard_back_button);
			// A disabled Back leaves a running spinner visible; an enabled Back hides it.
			if (progress.Visibility == ViewStates.Visible && !isDisabled)
			{
				UXUtils.SetVisible(progress, false);
			}
			if (isDisabled)
			{
				back.Enabled = false;
				back.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(this, Resource.Color.color_screen_navigation_inactive)));
				back.SetCompoundDrawablesWithIntrinsicBounds(Resource.Drawable.arrow_back_inactive, 0, 0, 0);
			}
			else
			{
				back.Enabled = true;
				back.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(this, Resource.Color.color_screen_navigation_text)));
				back.SetCompoundDrawablesWithIntrinsicBounds(Resource.Drawable.arrow_back, 0, 0, 0);
			}
		}

		protected void HideBack()
		{
			// Passes Invisible as the hidden state, so the button keeps its layout space.
			UXUtils.SetVisible(back, false, ViewStates.Invisible);
		}

		protected void SetStepperVisibility(ViewStates viewState)
		{
			// Each Show helper calls this first, so the bar appears as soon as a button or the
			// spinner is shown.
			FindViewById(Resource.Id.mSpaceHolderView).Visibility = viewState;
		}

		/// <summary>
		/// Called on each resume, after UpdateData has finished.
		/// </summary>
		protected abstract void UpdateUI();

		/// <summary>
		/// Attached to the scanner helper in SetupBLE; runs for each ScanResultReceived.
		/// </summary>
		protected abstract void HandleScanResult(object sender, ScanResultEventArgs args);
		/// <summary>
		/// Attached only while the activity is resumed.
		/// </summary>
		protected abstract void HandleBack(object sender, EventArgs e);

		protected abstract void HandleNext(object sender, EventArgs e);
	}
}
