/*
 * Lets the user edit one channel of a device's stored configuration (function, name and the T1, T2
 * and R timings), then writes that channel to the device over BLE and saves it to the local
 * database. OnCreate wires the views, loads the device record, master key and device info, and
 * builds the encoder; UpdateUI then deserializes the stored configuration into data. Each control
 * handler writes into data and calls UpdateUI, which pushes the values back into the controls, so
 * data is what the screen shows. Saving normalizes data, sends the encoded channel bytes through a
 * BleTransactionManager, and stores the configuration only after that succeeds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;

using V7 = Android.Support.V7.Widget;

namespace LantaTix
{
	[Activity (Theme="@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.StateHidden | SoftInput.AdjustPan)]
	public class Ble1372ConfigureActivity : BaseBleActivity
	{
		/// <summary>
		/// Built in UpdateData from the loaded Device; used only when saving, to encode the channel
		/// bytes.
		/// </summary>
		private Device13xxEncoder encoder;
		/// <summary>
		/// Stays null until the first UpdateUI that has a Device; every handler ignores input while
		/// it is null.
		/// </summary>
		private Device13xxData data;
		/// <summary>
		/// Holds a transaction only while a save is writing to the device, so the Home button can
		/// abort it; the save clears it in a finally block.
		/// </summary>
		private BleTransactionManager btm;

		private Spinner functionSpinner;
		private ImageView functionImage;
		private TextView functionDescription;
		private TextView t1Value;
		private TextView t2Value;
		private TextView rValue;
		private TextView usesBothChannels;

		private EditText name;
		private SeekBar t1;
		private SeekBar t2;
		private SeekBar r;

		private View t1Group;
		private View t2Group;
		private View rGroup;
		private View settingsGroup;

		public DeviceInfo DeviceInfo { get; private set; }

		public Common.Device Device { get; private set; }

		public Key MasterKey { get; private set; }

		/// <summary>
		/// Read from the intent in SetupUI and defaults to 0 if the extra is missing; the rest of
		/// the code tests for channels 1 and 2.
		/// </summary>
		public int Channel { get; private set; }

		private V7.Toolbar toolbar;

		/// <summary>
		/// SetupUI must run first so the views exist, and UpdateData must finish before UpdateUI
		/// because UpdateUI reads Device and DeviceInfo. OnCreate is async void, so handlers can
		/// fire while loading is still running; they do nothing until data exists.
		/// </summary>
		protected override async void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView( Resource.Layout.BleConfigure13xx);

			SetupUI ();
			await UpdateData ();
			UpdateUI ();
			AwakeDevices (interval: 10000);
		}

		protected override void OnPause ()
		{
			base.OnPause ();
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			// Aborts any BLE write that is still running, then closes the screen.
			if (item.ItemId == Android.Resource.Id.Home) {
				btm?.Abort ();
				Finish ();
				return true;
			}

			return base.OnOptionsItemSelected (item);
		}

		protected override void SetupUI ()
		{
			base.SetupUI ();
			Channel = Intent.GetIntExtra (Parameters.DeviceChannel, 0);
			toolbar = FindViewById<V7.Toolbar> (Resource.Id.toolbar);

			functionSpinner = FindViewById<Spinner> (Resource.Id.functionSpinner);
			functionSpinner.ItemSelected += (sender, e) => SetFunction (e.Position);
			functionDescription = FindViewById<TextView> (Resource.Id.functionDescription);
			functionImage = FindViewById<ImageView> (Resource.Id.functionImage);

			t1 = FindViewById<SeekBar> (Resource.Id.t1SeekBar);
			// Dragging only refreshes the label through ProgressChanged; the value is written to
			// data when the finger lifts.
			t1.StopTrackingTouch += (sender, e) => SetT1 (t1.Progress);
			t1.ProgressChanged += (sender, e) => UpdateT1 (t1.Progress);
			t1Value = FindViewById<TextView> (Resource.Id.t1Value);
			// The buttons pass progress ±1 and let SetT1 clamp the result.
			FindViewById<Button> (Resource.Id.t1IncButton).Click += (sender, e) => SetT1 (t1.Progress + 1);
			FindViewById<Button> (Resource.Id.t1DecButton).Click += (sender, e) => SetT1 (t1.Progress - 1);

			t2 = FindViewById<SeekBar> (Resource.Id.t2SeekBar);
			t2.StopTrackingTouch += (sender, e) => SetT2 (t2.Progress);
			t2.ProgressChanged += (sender, e) => UpdateT2 (t2.Progress);
			t2Value = FindViewById<TextView> (Resource.Id.t2Value);
			FindViewById<Button> (Resource.Id.t2IncButton).Click += (sender, e) => SetT2 (t2.Progress + 1);
			FindViewById<Button> (Resource.Id.t2DecButton).Click += (sender, e) => SetT2 (t2.Progress - 1);

			r = FindViewById<SeekBar> (Resource.Id.rSeekBar);
			r.StopTrackingTouch += (sender, e) => SetR (r.Progress);
			r.ProgressChanged += (sender, e) => UpdateR (r.Progress);
			rValue = FindViewById<TextView> (Resource.Id.rValue);
			FindViewById<Button> (Resource.Id.rIncButton).Click += (sender, e) => SetR (r.Progress + 1);
			FindViewById<Button> (Resource.Id.rDecButton).Click += (sender, e) => SetR (r.Progress - 1);

			name = FindViewById<EditText> (Resource.Id.name);
			// Writes on every keystroke; UpdateUI rewrites the field only when the text differs,
			// so this handler does not set the text again while the user types.
			name.AfterTextChanged += (sender, e) => SetName (name.Text);
			name.EditorAction += (sender, e) => {
				if (e.ActionId == ImeAction.Next)
					UXUtils.HideKeyboard (this, name);
			};

			t1Group = FindViewById<View> (Resource.Id.t1Group);
			t2Group = FindViewById<View> (Resource.Id.t2Group);
			rGroup = FindViewById<View> (Resource.Id.rGroup);
			settingsGroup = FindViewById<View> (Resource.Id.settingsGroup);
			usesBothChannels = FindViewById<TextView> (Resource.Id.usesBothChannels);

			FindViewById<Button> (Resource.Id.saveButton).Click += HandleSaveClick;

			this.SetToolbarAsDefaultSupportActionBar (toolbar);
		}

		private void SetName (string value) {
			if (data != null) {
				data.SetName (Channel, value);
				UpdateUI ();
			}
		}

		/// <summary>
		/// The SeekBar is zero-based and T is stored one-based in 1..223: progress 0 stores 1, 222
		/// stores 223, 230 stores 223, and -1 (the Dec button at 0) stores 1.
		/// </summary>
		private void SetT1 (int value) {
			if (data != null) {
				value = Math.Min (223, Math.Max (value, 0) + 1);
				data.SetT (Channel, 1, value);
				UpdateUI ();
			}
		}

		private void SetT2 (int value) {
			if (data != null) {
				value = Math.Min (223, Math.Max (value, 0) + 1);
				data.SetT (Channel, 2, value);
				UpdateUI ();
			}
		}

		private void SetR (int value) {
			if (data != null) {
				// R has no offset and is clamped to 0..30.
				value = Math.Min (30, Math.Max (value, 0));
				data.SetR (Channel, value);
				UpdateUI ();
			}
		}

		private void SetFunction (int position) {
			if (data != null) {
				if (functionSpinner.Adapter is FunctionListAdapter adapter) {
					var function = adapter [position];
					data.SetFunction (Device.Tag, Channel, function);
					UpdateUI ();
				}
			}
		}

		/// <summary>
		/// Device and key ids come from intent extras and default to 0. DeviceInfo is looked up by
		/// the device's tag while the platform is open; the encoder is created after the database
		/// is disposed.
		/// </summary>
		private async Task UpdateData () {
			using (var platform = new Platform (this)) {
				using (var db = platform.GetDatabase ()) {
					Device = await db.LoadDevice (Intent.GetIntExtra (Parameters.DeviceId, 0));
					MasterKey = await db.LoadKey (Intent.GetIntExtra (Parameters.KeyId, 0));
					DeviceInfo = LanviVex.GetDevice (platform, Device.Tag);
				}
			}

			encoder = await BleDeviceEncoder.CreateWithMasterKey<Device13xxEncoder> (Device);
		}

		/// <summary>
		/// The first call that sees a Device deserializes data and builds the function adapter for
		/// this device type and channel. Later calls only copy data into the views.
		/// </summary>
		private void UpdateUI () {
			if (Device != null) {
				SupportActionBar.Title = Title = Device.Name;

				if (data == null)
					data = Device13xx2ChData.Deserialize (Device);

				if (functionSpinner.Adapter == null)
					functionSpinner.Adapter = new FunctionListAdapter (this, Device13xxFunction.ByPosition (DeviceInfo.Tag, Channel).ToArray ());
			}

			if (data != null) {
				using (var platform = new Platform (this)) {
					// True when channel 1's function is channel-1-only and this screen edits
					// channel 2. The settings are then hidden and a notice is shown in their
					// place.
					var usesBothChannels = data.GetFunction (1).IsChannel1Only && Channel == 2;
					var function = data.GetFunction (Channel);
					var name = data.GetName (Channel);

					if (name != this.name.Text)
						this.name.Text = name;

					// Reverses the SetT1 offset: a stored T of 1 becomes progress 0.
					t1.Progress = data.GetT (Channel, 1) - 1;
					t2.Progress = data.GetT (Channel, 2) - 1;
					r.Progress = data.GetR (Channel);

					t1Value.Text = Device13xxData.FormatT (platform, data.GetT (Channel, 1));
					t2Value.Text = Device13xxData.FormatT (platform, data.GetT (Channel, 2));
					rValue.Text = Device13xxData.FormatT (platform, data.GetR (Channel));

					functionSpinner.SetSelection (Device13xxFunction.GetPosition (function, DeviceInfo.Tag, Channel));
					Ble1372Helpers.DisplayFunction (this, functionImage, functionDescription, function);

					UXUtils.SetVisible (this.usesBothChannels, usesBothChannels);
					UXUtils.SetVisible (settingsGroup, !usesBothChannels);
					UXUtils.SetVisible (t1Group, function.HasParameterT1);
					// For a "13S2" device T2 is shown whatever the function, and R is shown only
					// for that device.
					UXUtils.SetVisible (t2Group, function.HasParameterT2 || DeviceInfo.Tag == "13S2");
					UXUtils.SetVisible (rGroup, DeviceInfo.Tag == "13S2");
				}
			}
		}

		/// <summary>
		/// Repeats the +1 offset from SetT1 so the label matches the value that will be stored, but
		/// does not write to data.
		/// </summary>
		private void UpdateT1 (int value) {
			if (data != null) {
				using (var platform = new Platform (this))
					t1Value.Text = Device13xxData.FormatT (platform, Math.Min (223, value + 1));
			}
		}

		private void UpdateT2 (int value) {
			if (data != null) {
				using (var platform = new Platform (this))
					t2Value.Text = Device13xxData.FormatT (platform, Math.Min (223, value + 1));
			}
		}

		private void UpdateR (int value) {
			if (data != null) {
				using (var platform = new Platform (this))
					rValue.Text = Device13xxData.FormatT (platform, Math.Min (30, value));
			}
		}

		/// <summary>
		/// Returns quietly when nothing is loaded. Otherwise it writes to the device, saves to the
		/// database and closes, in that order.
		/// </summary>
		private async void HandleSaveClick (object sender, EventArgs e) {
			if (data == null)
				return;

			ShowBusy (Resource.String.message_saving);

			// Force R to 0 when not using time proximity.
			if (data.GetFunction (Channel).Tag != "TP" || DeviceInfo.Tag != "13S2")
				SetR (0);

			// If always using both channels, make sure channel 2 is updated too.
			if (data.GetFunction (1).IsChannel1Only && Channel == 2) {
				// The stored configuration is reloaded, so unsaved edits are dropped, except for
				// channel 2's name. That name is saved to the database at once, and the BLE write
				// below is skipped for this case.
				var channel2Name = data.GetName (2);
				data = Device13xx2ChData.Deserialize (Device);
				data.SetName (2, channel2Name);

				using (var db = Platform.GetDatabase (this)) {
					Device.Configuration = data.Serialize ();
					await db.UpdateDevice (Device);
				}
			}

			// Normalize settings in case we're saving a parameter not supported by the selected firmware.
			data.Normalize ();

			// Update the device with the new settings.  If using both channels, we can skip this step.
			if (!data.GetFunction (1).IsChannel1Only || Channel == 1) {
				var uuid = (Channel == 1) ? BleDeviceData.UuidChannel1 : BleDeviceData.UuidChannel2;
				// Encodes this channel's bytes, which depend on the device tag, into a command for
				// the characteristic chosen above.
				var command = await encoder.EncodeCommand (1, data.GetChannelBytes (Device.Tag, Channel), 32);
				// Connects, writes the command to the channel's characteristic, then checks the
				// response, which passes only when its first byte is 0.
				btm = new BleTransactionManager (this, Device, BleDeviceSupport.GetDeviceUuid (DeviceInfo).ToUUID ())
					.OnConnect (() => ShowBusy (Resource.String.message_saving_device))
					.Write (uuid.ToUUID (), command)
					.Check (uuid.ToUUID (), b => b [0] == 0);

				try {
					await btm.Start ();
				} catch (Exception x) {
					// On failure the method returns before the database save, so the stored
					// configuration changes only after the device accepts the write.
					ShowError (Resource.String.error_saving_device, x);
					return;
				} finally {
					btm = null;
				}
			}

			// Saves the serialized data as the device's configuration so the next open
			// deserializes the same values.
			using (var db = Platform.GetDatabase (this)) {
				Device.Configuration = data.Serialize ();
				await db.UpdateDevice (Device);
			}

			ShowMessage (Resource.String.message_saved, ToastLength.Short);
			Finish ();
		}

		/// <summary>
		/// GetView ignores convertView and inflates a new spinner item each time, while drop-down
		/// rows reuse convertView when it is given.
		/// </summary>
		private class FunctionListAdapter : ArrayAdapterBase<Device13xxFunction> {
			public FunctionListAdapter (Activity context, Device13xxFunction [] items) : base (context, items) {}

			public override View GetView (int position, View convertView, ViewGroup parent) {
				return GetCustomView (position, convertView, parent, false);
			}
			public override View GetDropDownView (int position, View convertView, ViewGroup parent) {
				return GetCustomView (position, convertView, parent, true);
			}

			private View GetCustomView (int position, View convertView, ViewGroup parent, bool isDropdown) {
				var view = isDropdown
					? convertView
					: null;

				if (view == null) {
					view = isDropdown
						? Context.LayoutInflater.Inflate (Resource.Layout.ListItemDeviceFunction, parent, false)
						: Context.LayoutInflater.Inflate (Resource.Layout.SpinnerItemDeviceFunction, parent, false);
				}

				var function = this [position];
				var functionNameId = Context.Resources.GetIdentifier ("device_1372_function_name_" + function.Tag, "string", Context.PackageName);

				view.FindViewById<TextView> (Resource.Id.function).Text = "(" + function.Tag + ")";
				// GetIdentifier returns 0 when no string resource matches the tag, and the
				// placeholder text is shown instead.
				view.FindViewById<TextView> (Resource.Id.description).Text = (functionNameId > 0 ? Context.Resources.GetString (functionNameId) : null) ?? "MISSING DESCRIPTION FOR TAG: " + function.Tag;

				// Padding is removed only from the closed spinner view, not from drop-down rows.
				if (!isDropdown)
					view.SetPadding (0, 0, 0, 0);

				return view;
			}
		}
	}
}
