/*
 * Edits 12Ax device settings and runs the NFC tag flow that reads a device and acts on it. The two
 * fragments decode a Device12AxData from the DeviceData byte array in their arguments, show its
 * fields as configuration views, and later copy the edited values back through
 * UpdateConfiguration. When a tag arrives, NfcConfigureActivityBase reads system info, page 0 and
 * optionally a firmware page. It then either sends the configuration at once or shows
 * NfcActionsDialogFragment, whose choice returns through an ActionManagerCallbackFragment added
 * under the tag "manager". The isUsingNfc flag stops OnResume from calling NfcIntegration.OnResume
 * while a tag is in hand, and a cancel, a dismissal or an error clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Nfc;
using AndroidX.Fragment.App;
using Android.Text;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using VelveRio.Nfc;
using AndroidX.AppCompat.App;
using System.IO;
using Newtonsoft.Json;

namespace LantaTix {
	/// <summary>
	/// The filter spinner picks the mode: position 1 is manual and enables latitude, longitude and
	/// time zone, while position 0 enables country and ZIP instead.
	/// </summary>
	public class NfcConfigure12AxSettingsFragment : ConfigurationFragment {

		ConfigurationSpinner	mFilter;
		ConfigurationSpinner	mCountry;
		ConfigurationValue		mZip;
		ConfigurationLatLng		mLat;
		ConfigurationLatLng		mLng;
		ConfigurationTz			mTz;

		public override Android.Views.View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			var view = base.OnCreateView (inflater, container, savedInstanceState);

			var data = (byte[])null;
			// Without arguments or without DeviceData, the fields start from a default
			// Device12AxData.
			if (this.Arguments != null) {
				data = Arguments.GetByteArray (Parameters.DeviceData);
			}
			var config = (data != null) ? new Device12AxData (data) : new Device12AxData ();

			mFilter = new ConfigurationSpinner (Activity) {
				Title = Resources.GetString (Resource.String.config_device_filter),
				EntriesReference = Resource.Array.nfc_filter_names_12ax,
				Position = config.IsManualModeEnabled ? 1 : 0,
			};
			AddConfigurationView (mFilter);

			mCountry = new ConfigurationSpinner (Activity) {
				Title = Resources.GetString (Resource.String.config_device_12ax_country),
				EntriesReference = Resource.Array.nfc_country_names_12ax,
				Placeholder = "-",
				Position = config.Country,
			};
			AddConfigurationView (mCountry);

			// The placeholder is chosen once, from the country stored in config, and does not
			// follow later changes to the country spinner.
			mZip = new ConfigurationValue (Activity) {
				Title = Resources.GetString (Resource.String.config_device_zip),
				Value = config.PostalCode,
				Placeholder = GetZipPlaceholder (config),
				Disabled = config.IsManualModeEnabled,
			};
			AddConfigurationView (mZip);

			mLat = new ConfigurationLatLng (Activity, "lat") {
				Title = Resources.GetString (Resource.String.config_device_location_lat),
				Value = config.Lat.ToString (),
				Disabled = !config.IsManualModeEnabled,
			};
			AddConfigurationView (mLat);

			mLng = new ConfigurationLatLng (Activity, "lng") {
				Title = Resources.GetString (Resource.String.config_device_location_lng),
				Value = config.Lng.ToString (),
				Disabled = !config.IsManualModeEnabled,
			};
			AddConfigurationView (mLng);

			// The view holds six times the stored value, and UpdateConfiguration divides by 6 with
			// integer truncation; a stored 3 shows as 18, and an edited 20 is written back as 3.
			mTz = new ConfigurationTz (Activity) {
				Title = Resources.GetString (Resource.String.config_device_resident_exam_time_zone),
				TzOffset = config.TimeZone * 6,
				Disabled = !config.IsManualModeEnabled,
			};
			AddConfigurationView (mTz);

			return view;
		}

		/// <summary>
		/// Base runs first, then the enabled state of both field groups is recomputed from the
		/// filter position, so switching the spinner flips which group is editable.
		/// </summary>
		public override void NotifyConfigurationChanged ()
		{
			base.NotifyConfigurationChanged ();

			var manual = mFilter.Position == 1;

			mCountry.Disabled = manual;
			mZip.Disabled = manual;
			mLat.Disabled = !manual;
			mLng.Disabled = !manual;
			mTz.Disabled = !manual;
		}

		static string GetZipPlaceholder (Device12AxData config)
		{
			// Only country index 6 gets the alternative hint; every other index gets "00".
			return config.Country == 6 ? "Two-letter code" : "00";
		}

		/// <summary>
		/// Country is written first from the filter: position 0 stores the country spinner index
		/// and position 1 stores 16. The branch below reads config.IsManualModeEnabled after that
		/// write, not the spinner.
		/// </summary>
		public void UpdateConfiguration (Device12AxData config) {
			config.Country = (byte)(mFilter.Position == 0 ? mCountry.Position : 16);

			if (config.IsManualModeEnabled) {
				config.PostalCode = null;
				// The text parses to an int, or to 0 if it cannot be parsed, is multiplied by
				// Direction, and is clamped to -55..75; "80" with a Direction of 1 becomes 75.
				config.Lat = BitUtils.Clamp (UXUtils.ParseInt32 (mLat.Value, 0) * mLat.Direction, -55, 75);
				// Longitude follows the same steps but is clamped to -179..179, so "200" with a
				// Direction of 1 becomes 179.
				config.Lng = BitUtils.Clamp (UXUtils.ParseInt32 (mLng.Value, 0) * mLng.Direction, -179, 179);
				config.TimeZone = (sbyte)(mTz.TzOffset / 6);
			} else {
				// Non-manual mode keeps only the postal code and zeroes all location fields, while
				// manual mode clears the postal code, so a device never stores both.
				config.PostalCode = mZip.Value;
				config.Lat = 0;
				config.Lng = 0;
				config.TimeZone = 0;
			}
		}
	}

	/// <summary>
	/// Holds the clock-sync zone and the legal time-zone index, and writes back only those two
	/// values.
	/// </summary>
	public class NfcConfigure12AxGeneralFragment : ConfigurationFragment {

		ConfigurationTz			mSyncTz;
		ConfigurationSpinner	mLegalTimeZone;

		public override Android.Views.View OnCreateView (Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			var view = base.OnCreateView (inflater, container, savedInstanceState);

			var data = Arguments.GetByteArray (Parameters.DeviceData);
			var config = (data != null) ? new Device12AxData (data) : new Device12AxData ();

			// Always opens at position 0, the null entry labelled with the "auto" string, whatever
			// the device data holds.
			mSyncTz = new ConfigurationTz (Activity) {
				Title = Resources.GetString (Resource.String.config_device_clock_tz),
				NullEntry = Resources.GetString (Resource.String.configure_auto),
				Position = 0,
			};
			AddConfigurationView (mSyncTz);

			mLegalTimeZone = new ConfigurationSpinner (Activity) {
				Title = Resources.GetString (Resource.String.config_device_local_exam_time_zone),
				EntriesReference = Resource.Array.nfc_local_exam_timezone_names,
				Position = config.LegalTimeZoneIndex,
			};
			AddConfigurationView (mLegalTimeZone);

			return view;
		}

		/// <summary>
		/// Other fields of config are left as they are, so this can run alongside the settings
		/// fragment's UpdateConfiguration on the same object.
		/// </summary>
		public void UpdateConfiguration (Device12AxData config) {
			config.LegalTimeZoneIndex = mLegalTimeZone.Position;
			config.SyncOffset = mSyncTz.TzOffset;
		}
	}

	/// <summary>
	/// Offers sync, send or cancel, and reports the choice to its target fragment, which must
	/// implement IActionManager.
	/// </summary>
	public class NfcActionsDialogFragment : DialogFragment {

		public interface IActionManager {

			bool	HasTimeSync { get; }
			bool	NeedsPin { get; }
			string	OldPin { get; }
			void	ExecuteCancel ();
			void	ExecuteAction (NfcAction action, string pin);
		}

		/// <summary>
		/// A fragment with no UI that carries the two delegates, so the dialog can reach the
		/// activity's code through SetTargetFragment. Either delegate may be null, and then the
		/// matching call does nothing.
		/// </summary>
		public class ActionManagerCallbackFragment : AndroidX.Fragment.App.Fragment, IActionManager {

			readonly Action<NfcAction, string>	execute;
			readonly Action						cancel;

			public ActionManagerCallbackFragment (Action<NfcAction, string> execute, Action cancel)
			{
				this.execute = execute;
				this.cancel = cancel;
			}

			public bool		HasTimeSync { get; set; }
			public bool		NeedsPin { get; set; }
			public string	OldPin { get; set; }

			public virtual void	ExecuteAction (NfcAction action, string pin)
			{
				if (execute != null) {
					execute (action, pin);
				}
			}

			public virtual void	ExecuteCancel ()
			{
				if (cancel != null) {
					cancel ();
				}
			}
		}

		IActionManager	target;
		EditText		pin;

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			target = TargetFragment as IActionManager;
		}

		public override Android.App.Dialog OnCreateDialog (Bundle savedInstanceState)
		{
			var view = Activity.LayoutInflater.Inflate (Resource.Layout.DialogNfcActions, null);
			var sync = view.FindViewById<Button> (Resource.Id.sync_time_date);
			var send = view.FindViewById<Button> (Resource.Id.send_received_data);
			var cancel = view.FindViewById<Button> (Resource.Id.button_cancel);

			// When a PIN is needed, both action buttons become enabled only at exactly four
			// characters. Setting Text after the listener is attached runs that check once, so a
			// stored four-character PIN enables them straight away.
			if (target.NeedsPin) {
				var pinWindow = view.FindViewById (Resource.Id.pin_window);

				pinWindow.Visibility = ViewStates.Visible;

				pin = view.FindViewById<EditText> (Resource.Id.action_pin);
				pin.AfterTextChanged += (sender, e) => {
					var enabled = e.Editable.Length () == 4;
					sync.Enabled = enabled;
					send.Enabled = enabled;
				};
				pin.Text = target.OldPin ?? "";
			}

			var builder = new Android.App.AlertDialog.Builder (Activity);
			builder.SetView (view)
				.SetTitle (Resource.String.dialogTitle_NfcActions);
			
			var dialog = builder.Create ();

			// Without time sync the button is hidden and never gets a click handler.
			if (target.HasTimeSync) {
				sync.Click += (sender, e) => {
					OnClick (dialog, NfcAction.SyncDateAndTime);
				};
			} else {
				sync.Visibility = ViewStates.Gone;
			}

			send.Click += (sender, e) => {
				OnClick (dialog, NfcAction.SendConfiguration);
			};

			cancel.Click += (object sender, EventArgs e) => {
				OnClick (dialog, NfcAction.Cancel);
			};

			dialog.Show ();

			return dialog;
		}

		/// <summary>
		/// Non-negative actions execute and negative ones cancel, so NfcAction.Cancel must be
		/// negative for the cancel button to reach ExecuteCancel. The PIN is passed only when it
		/// has exactly four characters, otherwise null, and the dialog is dismissed in every case.
		/// </summary>
		public void	OnClick (Android.App.AlertDialog dialog, NfcAction action)
		{
			if (action >= 0) {
				if (pin != null && pin.Text.Length == 4) {
					target.ExecuteAction (action, pin.Text);
				} else {
					target.ExecuteAction (action, null);
				}
			}
			else {
				target.ExecuteCancel ();
			}

			dialog.Dismiss ();
		}
	}

	/// <summary>
	/// Subclasses supply Page0Offset, ExecuteNfcAction and GetDeviceConfigurationData, and must
	/// override NotifyConfigurationChanged, because OnNewIntent and SaveCurrentDeviceConfiguration
	/// both call it and the base version throws.
	/// </summary>
	public abstract class NfcConfigureActivityBase : AppCompatActivity, IDeviceConfigurationManager, NfcProgressDialogFragment.INfcProgressManager {

		NfcActionsDialogFragment	nfcActionsDialog;
		/// <summary>
		/// True from the moment a tag is accepted until a cancel, a dismissal or an error with no
		/// dialog open; while it is set, OnResume skips NfcIntegration.OnResume.
		/// </summary>
		bool						isUsingNfc;

		protected NfcProgressDialogFragment NfcProgressDialog;

		protected LantaTix.Common.DeviceInfo				DeviceInfo;
		protected LantaTix.Common.DeviceConfiguration	DeviceConfiguration;

		protected NfcIntegration	NfcIntegration;
		protected string			DevicePin;

		public Bundle				PasteBundle { get; private set; }

		/// <summary>
		/// -1 skips the firmware read. Offsets are in bytes and are divided by 4 to give the block
		/// number, so offset 20 reads block 5.
		/// </summary>
		protected virtual int	FirmwarePageOffset { get { return -1; } }
		protected abstract int	Page0Offset { get; }
		protected virtual int	MenuResourceId { get { return Resource.Menu.configure_menu; } }
		protected virtual bool	HasTimeSync { get { return true; } }
		protected virtual bool	SkipNfcDialogOnExplicitSend { get { return false; } }

		/// <summary>
		/// Returns 0 to continue, or 1 or 2 to show errorMessage in the progress dialog. ShowError
		/// gets true only for 1, and 2 also ends the tag handling.
		/// </summary>
		protected virtual int	CheckFirmwareVersion (byte[] page, out string errorMessage) {
			errorMessage = null;
			return 0;
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			NfcIntegration = new NfcIntegration (this);
		}

		protected override void OnPause ()
		{
			base.OnPause ();
			Platform.Debug ("ON PAUSE");
			NfcIntegration.OnPause ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();
			Platform.Debug ("ON RESUME: isUsingNfc = {0}", isUsingNfc);
			if (!isUsingNfc) {
				NfcIntegration.OnResume ();
			}
		}

		/// <summary>
		/// Each exit through Error logs and clears isUsingNfc, unless the actions or progress dialog
		/// is open, in which case that dialog or a cancel resets it.
		/// </summary>
		protected override async void OnNewIntent (Android.Content.Intent intent)
		{
			base.OnNewIntent (intent);

			var tag = (Tag)intent.GetParcelableExtra (NfcAdapter.ExtraTag);
			Platform.Debug ("ON NEW INTENT: tag = {0}", tag);
			if (tag == null) {
				goto Error;
			}
			// The flag is set before the dialog checks, so a tag that arrives while a dialog is
			// open jumps to Error, which leaves the flag set because a dialog exists.
			isUsingNfc = true;
			NotifyConfigurationChanged ();

			int page0Result = 0;
			NfcDataDevice device;

			if (nfcActionsDialog != null) {
				goto Error;
			}
			if (NfcProgressDialog != null && NfcProgressDialog.IsProgress) {
				goto Error;
			}

			byte[] data;
				data = NfcVCommands.SendGetSystemInfo (tag, out device);

			if (!NfcDataDevice.DecodeSystemInfoInto (device, data)) {
				goto Error;
			}

			// The second byte carries the block number; a Page0Offset of 8 reads block 2.
			var pageRequest = new byte[] { 0x00, (byte)(Page0Offset / 4) };
			var firmwarePageBytes = new byte[4];

			var page0 = NfcVCommands.SendReadSingleBlock (tag, pageRequest, device);
			byte[] firmware_version_page = null;
			if (page0 == null || page0.Length < 4)
				goto Error;

			if (FirmwarePageOffset >= 0) {
				pageRequest [1] = (byte)(FirmwarePageOffset / 4);
				if ((firmware_version_page = NfcVCommands.SendReadSingleBlock (tag, pageRequest, device)) == null) {
					goto Error;
				}

				if (firmware_version_page.Length < 5 || firmware_version_page [0] == 0xff) {
					goto Error;
				}
				// Skips the block's first byte and copies the next four; the length check above
				// ensures at least five bytes.
				Array.Copy (firmware_version_page, 1, firmwarePageBytes, 0, Math.Min (firmware_version_page.Length - 1, 4));

				if ((page0Result = CheckFirmwareVersion (firmwarePageBytes, out string errorMessage)) != 0) {
					// show dialog
					if (NfcProgressDialog == null) {
						NfcProgressDialog = new NfcProgressDialogFragment ();
						NfcProgressDialog.Show (SupportFragmentManager, "dialog-nfc-progress");
					}
					NfcProgressDialog.ShowError (errorMessage, page0Result == 1);
					if (page0Result == 2) {
						return;
					}
				}
			}

			// Sends at once only if the subclass opts in, a progress dialog is already open (for
			// example after a firmware warning), and page 0 reports no PIN.
			if (SkipNfcDialogOnExplicitSend && NfcProgressDialog != null && !Device1251Data.IsPinEnabled (page0)) {
				NfcProgressDialog.ShowProgress ();
				await ExecuteNfcAction (tag, device, NfcAction.SendConfiguration);
				return;
			}

			// Declared first so that both lambdas can remove this same fragment once a choice is
			// made.
			NfcActionsDialogFragment.ActionManagerCallbackFragment manager = null;
			manager = new NfcActionsDialogFragment.ActionManagerCallbackFragment (async (action, pin) => {
				// The PIN is kept so the next tag's dialog offers it as OldPin.
				DevicePin = pin;
				if (NfcProgressDialog == null) {
					NfcProgressDialog = new NfcProgressDialogFragment ();
					NfcProgressDialog.Show (SupportFragmentManager, "dialog-nfc-progress");
				}
				NfcProgressDialog.ShowProgress ();

				nfcActionsDialog = null;
				SupportFragmentManager.BeginTransaction ().Remove (manager).Commit ();
				await ExecuteNfcAction (tag, device, action);
			}, () => {
				SupportFragmentManager.BeginTransaction ().Remove (manager).Commit ();

				nfcActionsDialog = null;

				isUsingNfc = false;
				NfcIntegration.OnResume ();
			}) {
				NeedsPin = Device1251Data.IsPinEnabled (page0),
				OldPin = DevicePin,
				HasTimeSync = HasTimeSync
			};

			var trans = SupportFragmentManager.BeginTransaction ();

			// Any earlier manager under the same tag is replaced; CommitNow attaches the new one
			// before the dialog targets it.
			var oldManager = SupportFragmentManager.FindFragmentByTag ("manager");
			if (oldManager != null)
				trans.Remove (oldManager);
			
			trans.Add (manager, "manager")
				.CommitNow ();

			// An open progress dialog is closed before the actions dialog appears, so only one of
			// the two is open at a time.
			if (NfcProgressDialog != null) {
				NfcProgressDialog.Dismiss ();
				NfcProgressDialog = null;
			}

			nfcActionsDialog = new NfcActionsDialogFragment ();
			nfcActionsDialog.SetTargetFragment (manager, 0);
			nfcActionsDialog.Show (SupportFragmentManager, "dialog-nfc-actions");
			return;

		Error:
			Platform.Error ("unable to decode NFC system information");
			if (nfcActionsDialog == null && NfcProgressDialog == null) {
				isUsingNfc = false;
			}
		}

		protected abstract Task ExecuteNfcAction (Tag tag, NfcDataDevice device, NfcAction action);

		/// <summary>
		/// Runs on the UI thread and does nothing if the progress dialog has already been closed
		/// and its field cleared.
		/// </summary>
		protected void ShowCompleteProgressDialog ()
		{
			RunOnUiThread (() => {
				if (NfcProgressDialog != null) {
					NfcProgressDialog.ShowComplete ();
				}
			});
		}

		/// <summary>
		/// Cancel and dismiss both end the NFC session the same way: they drop the dialog
		/// reference, clear isUsingNfc and call NfcIntegration.OnResume, which OnResume skipped
		/// while the flag was set.
		/// </summary>
		public void	ProgressCanceled ()
		{
			Platform.Debug ("NFC PROGRESS DIALOG CANCELLED: isUsingNfc = {0}", isUsingNfc);
			NfcProgressDialog = null;
			isUsingNfc = false;
			NfcIntegration.OnResume ();
		}

		public void	ProgressDismissed ()
		{
			Platform.Debug ("NFC PROGRESS DIALOG DISMISSED: isUsingNfc = {0}", isUsingNfc);
			NfcProgressDialog = null;
			isUsingNfc = false;
			NfcIntegration.OnResume ();
		}

		public override bool OnCreateOptionsMenu (Android.Views.IMenu menu)
		{
			this.MenuInflater.Inflate (this.MenuResourceId, menu);
			return base.OnCreateOptionsMenu (menu);
		}

		public override bool OnOptionsItemSelected (Android.Views.IMenuItem item)
		{
			switch (item.ItemId) {
			case Android.Resource.Id.Home:
				this.Finish ();
				return true;
			case Resource.Id.menu_configure_save:
				new ConfigureSaveDialogFragment ().Show (SupportFragmentManager, "dialog-configure-save");
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}

		public	virtual string GetCurrentDeviceConfigurationName ()
		{
			if (DeviceConfiguration == null) {
				return "";
			}
			return DeviceConfiguration.Name;
		}

		/// <summary>
		/// Blank names are ignored. A name different from the loaded configuration's starts a new
		/// record bound to DeviceInfo.Tag, so the earlier record is not renamed.
		/// NotifyConfigurationChanged runs before the data is collected, and the save is awaited
		/// inside the Platform scope.
		/// </summary>
		public virtual async void	SaveCurrentDeviceConfiguration (string name)
		{
			if (string.IsNullOrWhiteSpace (name)) {
				return;
			}

			if (DeviceConfiguration == null || DeviceConfiguration.Name != name) {
				DeviceConfiguration = new DeviceConfiguration ();
				DeviceConfiguration.Tag = DeviceInfo.Tag;
				DeviceConfiguration.Name = name;
			}

			NotifyConfigurationChanged ();

			DeviceConfiguration.Data = GetDeviceConfigurationData ();

			using (var platform = new Platform (this)) {
				await LantaTix.Common.LanviVex.SaveConfiguration (platform, DeviceConfiguration);
			}
		}

		protected abstract byte[]	GetDeviceConfigurationData ();

		/// <summary>
		/// Throws unless overridden.
		/// </summary>
		public	virtual void NotifyConfigurationChanged ()
		{
			throw new NotSupportedException ("should be implemented by subclasses");
		}

		public	void SetPasteBundle (Bundle bundle)
		{
			PasteBundle = bundle;
		}
	}
}
