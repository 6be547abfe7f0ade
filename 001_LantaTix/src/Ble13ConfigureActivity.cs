/*
 * Lets the user edit one channel of a BLE device's configuration and save it to both the device
 * and the local database. UpdateData loads the device, its master key and its device info using
 * ids passed in the intent. UpdateUI then builds a per-channel configuration object from the
 * stored configuration and binds it to spinners, seek bars and a name field. Every control handler
 * writes into that object and then calls UpdateUI, which redraws all controls from it. Saving
 * normalizes the object and, when a device write is made, writes the channel's encoded bytes over
 * BLE before storing the serialized configuration and marking the plant for sync. Ble13Helpers
 * resolves function names, descriptions and images from string resources and assets.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using LantaTix.Common;
using LantaTix.Configurations;
using Xamarin;
using Android.Content.PM;
using System.Linq;
using Square.Picasso;

namespace LantaTix {
	/// <summary>
	/// Fixed portrait orientation; AdjustPan with StateHidden keeps the soft keyboard closed on
	/// entry and pans the layout instead of resizing it when the name field takes focus.
	/// </summary>
	[Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustPan | SoftInput.StateHidden)]
	public class Ble13ConfigureActivity : BaseBleActivity {
		/// <summary>
		/// encoder is built in UpdateData and used only on save. data stays null until UpdateUI
		/// creates it, or for good with a tag not listed there, and every handler returns early
		/// while it is null. btm is set only while a save transaction runs, so Home can abort it.
		/// </summary>
		private Device13xxEncoder encoder;
		private Device13xxData data;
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
		private RelativeLayout zeroCrossingLayout;
		private Spinner zeroCrossingSpinner;

		private AndroidX.AppCompat.Widget.Toolbar toolbar;

		/// <summary>
		/// Device, MasterKey and DeviceInfo are loaded before the first UpdateUI. Channel comes
		/// from the intent and selects the channel that every getter and setter of data addresses.
		/// </summary>
		public DeviceInfo DeviceInfo { get; private set; }
		public Device Device { get; private set; }
		public Key MasterKey { get; private set; }
		public int Channel { get; private set; }

		/// <summary>
		/// UpdateData must finish before UpdateUI, because UpdateUI reads Device and DeviceInfo;
		/// any handler that fires earlier finds data null and does nothing.
		/// </summary>
		protected override async void OnCreate(Bundle savedInstanceState) {
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.ble13_configure);
			SetupUI();
			await UpdateData();
			UpdateUI();
			AwakeDevices(Device, 10000);
		}

		protected override void OnPause() {
			base.OnPause();
		}

		protected override void OnResume() {
			base.OnResume();
		}

		public override bool OnOptionsItemSelected(IMenuItem item) {
			var id = item.ItemId;
			// Home aborts a BLE transaction still running from a save before closing; btm is null
			// otherwise, so the call is skipped.
			if(id == Android.Resource.Id.Home) {
				btm?.Abort();
				Finish();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		protected override void SetupUI() {
			base.SetupUI();

			Channel = Intent.GetIntExtra(Parameters.DeviceChannel, 0);

			toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);

			functionSpinner = FindViewById<Spinner>(Resource.Id.functionSpinner);
			functionSpinner.ItemSelected += (sender, e) => SetFunction(e.Position);
			functionDescription = FindViewById<TextView>(Resource.Id.functionDescription);
			functionImage = FindViewById<ImageView>(Resource.Id.functionImage);

			// Each seek bar is wired twice: ProgressChanged only refreshes the value label while
			// dragging, and StopTrackingTouch commits the value into data. The +/- buttons commit
			// Progress plus or minus one through the same setter, which clamps it.
			t1 = FindViewById<SeekBar>(Resource.Id.t1);
			t1.StopTrackingTouch += (sender, e) => SetT1(t1.Progress);
			t1.ProgressChanged += (sender, e) => UpdateT1(t1.Progress);
			t1Value = FindViewById<TextView>(Resource.Id.t1Value);
			FindViewById<Button>(Resource.Id.t1IncrementButton).Click += (sender, e) => SetT1(t1.Progress + 1);
			FindViewById<Button>(Resource.Id.t1DecrementButton).Click += (sender, e) => SetT1(t1.Progress - 1);

			t2 = FindViewById<SeekBar>(Resource.Id.t2);
			t2.StopTrackingTouch += (sender, e) => SetT2(t2.Progress);
			t2.ProgressChanged += (sender, e) => UpdateT2(t2.Progress);
			t2Value = FindViewById<TextView>(Resource.Id.t2Value);
			FindViewById<Button>(Resource.Id.t2IncrementButton).Click += (sender, e) => SetT2(t2.Progress + 1);
			FindViewById<Button>(Resource.Id.t2DecrementButton).Click += (sender, e) => SetT2(t2.Progress - 1);

			r = FindViewById<SeekBar>(Resource.Id.r);
			r.StopTrackingTouch += (sender, e) => SetR(r.Progress);
			r.ProgressChanged += (sender, e) => UpdateR(r.Progress);
			rValue = FindViewById<TextView>(Resource.Id.rValue);
			FindViewById<Button>(Resource.Id.rIncrementButton).Click += (sender, e) => SetR(r.Progress + 1);
			FindViewById<Button>(Resource.Id.rDecrementButton).Click += (sender, e) => SetR(r.Progress - 1);

			name = FindViewById<EditText>(Resource.Id.name);
			// Every keystroke writes the name into data. UpdateUI reassigns the text only when it
			// differs, which keeps this handler from firing again in a loop.
			name.AfterTextChanged += (sender, e) => SetName(name.Text);
			name.EditorAction += (sender, e) => {
				if(e.ActionId == Android.Views.InputMethods.ImeAction.Next) {
					UXUtils.HideKeyboard(this, name);
				}
			};

			t1Group = FindViewById<View>(Resource.Id.group_t1);
			t2Group = FindViewById<View>(Resource.Id.group_t2);
			rGroup = FindViewById<View>(Resource.Id.group_r);
			settingsGroup = FindViewById<View>(Resource.Id.group_settings);

			usesBothChannels = FindViewById<TextView>(Resource.Id.usesBothChannels);

			zeroCrossingSpinner = FindViewById<Spinner>(Resource.Id.zeroCrossingSpinner);
			zeroCrossingSpinner.ItemSelected += ZeroCrossingSpinner_ItemSelected;
			zeroCrossingLayout = FindViewById<RelativeLayout>(Resource.Id.zero_crossing_layout);

			FindViewById<Button>(Resource.Id.saveButton).Click += HandleSaveClick;

			UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
		}

		private void SetName(string value) {
			if(data == null) { return; }
			data.SetName(Channel, value);
			UpdateUI();
		}

		/// <summary>
		/// Seek bar progress is offset by one from the stored T value, which is kept in 1..223.
		/// Progress 0 stores 1 and progress 222 stores 223, and the decrement button at progress 0
		/// passes -1, which still stores 1. UpdateUI reverses the offset when it sets Progress.
		/// </summary>
		private void SetT1(int value) {
			if(data == null) { return; }
			value = Math.Min(223, Math.Max(value, 0) + 1);
			data.SetT(Channel, 1, value);
			UpdateUI();
		}

		/// <summary>
		/// Same offset and 1..223 range as SetT1, applied to the second time parameter.
		/// </summary>
		private void SetT2(int value) {
			if(data == null) { return; }
			value = Math.Min(223, Math.Max(value, 0) + 1);
			data.SetT(Channel, 2, value);
			UpdateUI();
		}

		/// <summary>
		/// R has no offset and is clamped to 0..30; for example 35 stores 30 and -1 stores 0.
		/// </summary>
		private void SetR(int value) {
			if(data == null) { return; }
			value = Math.Min(30, Math.Max(value, 0));
			data.SetR(Channel, value);
			UpdateUI();
		}

		/// <summary>
		/// The spinner position is mapped back to a function through the adapter's array. UpdateUI
		/// built that array from the same ByPosition list that GetPosition uses, so positions and
		/// functions agree.
		/// </summary>
		private void SetFunction(int position) {
			if(data == null) { return; }
			var adapter = functionSpinner.Adapter as FunctionListAdapter;
			if(adapter != null) {
				var function = adapter[position];
				data.SetFunction(Device.Tag, Channel, function);
				UpdateUI();
			}
		}

		private void ZeroCrossingSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e) {
			if(data == null) { return; }
			var adapter = zeroCrossingSpinner.Adapter as ZeroCrossingListAdapter;
			if(adapter != null) {
				// The adapter holds the values 0 and 1, so the selected position is turned into
				// that value and stored as a byte in the single-channel data.
				int position = adapter[e.Position];
				((Device13xx1ChData)data).SetZeroCrossing((byte)position);
				UpdateUI();
			}
		}

		/// <summary>
		/// A platform and database are opened only for the loads and disposed before the encoder is
		/// built from the loaded Device; DeviceInfo is looked up by the device tag.
		/// </summary>
		private async Task UpdateData() {
			using(var platform = new Platform(this)) {
				using(var db = platform.GetDatabase()) {
					Device = await db.LoadDevice(Intent.GetIntExtra(Parameters.DeviceId, 0));
					MasterKey = await db.LoadKey(Intent.GetIntExtra(Parameters.KeyId, 0));
					DeviceInfo = LanviVex.GetDevice(platform, Device.Tag);
				}
			}
			encoder = await BleDeviceEncoder.CreateWithMasterKey<Device13xxEncoder>(Device);
		}

		/// <summary>
		/// Redraws every control from data. On the first run it also creates data and both spinner
		/// adapters; later calls keep them, so edits held in data survive each redraw.
		/// </summary>
		private void UpdateUI() {
			if(Device != null) {
				Title = SupportActionBar.Title = Device.Name;

				// Tag 1321 gets the single-channel data type, and 1322, 1372 and 13S2 get the
				// two-channel one; any other tag leaves data null, and the second half of this
				// method is skipped.
				if(data == null) {
					switch(Device.Tag) {
						case "1321":
							data = Device13xx1ChData.Deserialize(Device);
							break;
						case "1322":
						case "1372":
						case "13S2":
							data = Device13xx2ChData.Deserialize(Device);
							break;
					}
				}

				if(functionSpinner.Adapter == null) {
					functionSpinner.Adapter = new FunctionListAdapter(this, Device13xxFunction.ByPosition(DeviceInfo.Tag, Channel).ToArray());
				}

				// The zero-crossing row is shown only for tag 1321, the one tag whose data is the
				// single-channel type cast further down.
				UXUtils.SetVisible(zeroCrossingLayout, Device.Tag == "1321");
				if(zeroCrossingSpinner.Adapter == null) {
					zeroCrossingSpinner.Adapter = new ZeroCrossingListAdapter(this, new[] { 0, 1 });
				}
			}
			if(data != null) {
				using(var platform = new Platform(this)) {
					// When channel 1's function is channel-1-only and this screen edits channel 2,
					// the settings group is hidden and the usesBothChannels notice is shown
					// instead.
					var usesBothChannels = data.GetFunction(1).IsChannel1Only && Channel == 2;
					var function = data.GetFunction(Channel);
					var name = data.GetName(Channel);
					if(name != this.name.Text) {
						this.name.Text = name;
					}
					// Progress is the stored T minus one, undoing the offset added in SetT1 and
					// SetT2. Setting it also fires ProgressChanged, which only rewrites the
					// labels.
					t1.Progress = data.GetT(Channel, 1) - 1;
					t2.Progress = data.GetT(Channel, 2) - 1;
					r.Progress = data.GetR(Channel);

					t1Value.Text = Device13xxData.FormatT(platform, data.GetT(Channel, 1));
					t2Value.Text = Device13xxData.FormatT(platform, data.GetT(Channel, 2));
					// R is formatted by the same FormatT used for the T values.
					rValue.Text = Device13xxData.FormatT(platform, data.GetR(Channel));


					functionSpinner.SetSelection(Device13xxFunction.GetPosition(function, DeviceInfo.Tag, Channel));
					Ble13Helpers.DisplayFunction(this, functionImage, functionDescription, DeviceInfo.Tag, function);

					UXUtils.SetVisible(this.usesBothChannels, usesBothChannels);
					this.settingsGroup.SetVisible(!usesBothChannels);
					this.t1Group.SetVisible(function.HasParameterT1);
					// The T2 and R rows are also forced visible for tag 13S2, whatever the
					// function reports.
					this.t2Group.SetVisible(function.HasParameterT2 || (DeviceInfo.Tag == "13S2"));
					this.rGroup.SetVisible(DeviceInfo.Tag == "13S2");

					if(Device.Tag == "1321") {
						// Selecting by the stored byte works as a position because the adapter's
						// values 0 and 1 equal their positions.
						zeroCrossingSpinner.SetSelection(((Device13xx1ChData)data).ZeroCrossing);
					}
				}
			}
		}
		/// <summary>
		/// Label-only preview while dragging: it uses the same +1 offset and cap as SetT1 but
		/// leaves data unchanged until StopTrackingTouch.
		/// </summary>
		private void UpdateT1(int value) {
			if(data == null) { return; }
			using(var platform = new Platform(this)) {
				t1Value.Text = Device13xxData.FormatT(platform, Math.Min(223, value + 1));
			}
		}

		private void UpdateT2(int value) {
			if(data == null) { return; }
			using(var platform = new Platform(this)) {
				t2Value.Text = Device13xxData.FormatT(platform, Math.Min(223, value + 1));
			}
		}

		private void UpdateR(int value) {
			if(data == null) { return; }
			using(var platform = new Platform(this)) {
				rValue.Text = Device13xxData.FormatT(platform, Math.Min(30, value));
			}
		}

		/// <summary>
		/// The order matters here. R is cleared and data normalized before encoding, and the device
		/// is written before the database. A failed BLE write returns before the database is
		/// touched.
		/// </summary>
		private async void HandleSaveClick(object sender, EventArgs e) {
			if(data == null) { return; }
			ShowBusy(Resource.String.progress_saving);

			// R is kept only for function TP on a 13S2 device; in every other case it is reset to
			// 0 before saving.
			if(data.GetFunction(Channel).Tag != "TP" ||
				DeviceInfo.Tag != "13S2") {
				SetR(0);
			}

			// When channel 2 is blocked by a channel-1-only function, all in-memory edits are
			// discarded by rebuilding data from the stored configuration. Only the typed channel 2
			// name is carried over, and the result is written to the database at once.
			if(data.GetFunction(1).IsChannel1Only && Channel == 2) {
				var channelName = data.GetName(2);
				switch(Device.Tag) {
					case "1321":
						data = Device13xx1ChData.Deserialize(Device);
						break;
					case "1322":
					case "1372":
					case "13S2":
						data = Device13xx2ChData.Deserialize(Device);
						break;
				}
				data.SetName(2, channelName);
				using(var db = Platform.GetDatabase(this)) {
					Device.Configuration = data.Serialize();
					await db.UpdateDevice(Device);
				}
			}

			// Normalization runs on whichever data object survives the branch above, before both
			// the BLE bytes and the serialized record are produced from it.
			data.Normalize();

			// Channel 1 is always written; channel 2 only when channel 1's function is not
			// channel-1-only, so the blocked case above skips the device write.
			if(!data.GetFunction(1).IsChannel1Only || Channel == 1) {
				// do a BLE transaction to write changes to device before updating plant record
				var uuid = Channel == 1 ? BleDeviceData.UuidChannel1 : BleDeviceData.UuidChannel2;
				var command = await encoder.EncodeCommand(1, data.GetChannelBytes(Device.Tag, Channel), 32);
				// The transaction connects to the device's service UUID and switches the busy text
				// once connected. It then writes the encoded channel bytes to that channel's
				// characteristic and succeeds only if reading it back gives a first byte of 0.
				btm = new BleTransactionManager(this, Device, BleDeviceSupport.GetDeviceUuid(DeviceInfo.Tag).ToUUID()).OnConnect(() => ShowBusy(Resource.String.progress_writing)).Write(uuid.ToUUID(), command).Check(uuid.ToUUID(), (b) => b[0] == 0);
				try {
					await btm.Start();
				} catch(Exception ex) {
					ShowError(Resource.String.transaction_error, ex);
					SetResult(Result.Ok);
					return;
				} finally {
					btm = null;
					HideBusy();
				}
			}

			// The configuration is persisted and the plant marked for sync only after a successful
			// or skipped device write. The plant update then runs before the activity closes with
			// Ok.
			using(var db = Platform.GetDatabase(this)) {
				Device.Configuration = data.Serialize();
				await db.UpdateDevice(Device);
				await db.MarkPlantForSync(Device.PlantHandle);
			}

			await LanviVex.UpdatePlant(new Platform(this), Device.PlantHandle);

			ShowMessage(Resource.String.configure_saved);
			SetResult(Result.Ok);
			Finish();
		}

		class FunctionListAdapter : ArrayAdapterBase<Device13xxFunction> {
			public FunctionListAdapter(Activity context, Device13xxFunction[] items) : base(context, items) { }

			public override View GetView(int position, View convertView, ViewGroup parent) {
				return GetCustomView(position, convertView, parent, false);
			}

			public override View GetDropDownView(int position, View convertView, ViewGroup parent) {
				return GetCustomView(position, convertView, parent, true);
			}

			/// <summary>
			/// The dropdown reuses convertView, while the closed spinner view is always inflated
			/// fresh and has its padding zeroed. The name comes from string resource
			/// device_1372_function_name_&lt;tag&gt;; GetIdentifier returns 0 when no such resource
			/// exists, and the placeholder text is shown instead.
			/// </summary>
			View GetCustomView(int position, View convertView, ViewGroup parent, bool isDropdown) {
				var view = isDropdown ? convertView : null;
				if(view == null) {
					view = isDropdown ? Context.LayoutInflater.Inflate(Resource.Layout.ble13xx_function_list_item_dropdown, parent, false) : Context.LayoutInflater.Inflate(Resource.Layout.ble13xx_function_list_item_vertical, parent, false);
				}

				var value = this[position];
				var functionNameId = Context.Resources.GetIdentifier("device_1372_function_name_" + value.Tag, "string", Context.PackageName);
				view.FindViewById<TextView>(Resource.Id.text2).Text = "(" + value.Tag + ")";
				view.FindViewById<TextView>(Resource.Id.functionDescription).Text = ((functionNameId > 0) ? Context.Resources.GetString(functionNameId) : null) ?? "MISSING DESCRIPTION FOR TAG: " + value.Tag;

				if(!isDropdown) {
					view.SetPadding(0, 0, 0, 0);
				}

				return view;
			}
		}

		class ZeroCrossingListAdapter : ArrayAdapterBase<int> {
			public ZeroCrossingListAdapter(Activity context, int[] items) : base(context, items) { }

			public override View GetView(int position, View convertView, ViewGroup parent) {
				return GetCustomView(position, convertView, parent, false);
			}

			public override View GetDropDownView(int position, View convertView, ViewGroup parent) {
				return GetCustomView(position, convertView, parent, true);
			}

			/// <summary>
			/// Uses the same two layouts as FunctionListAdapter but puts the label in text2 and
			/// clears the description line. Value 0, for example, looks up
			/// device_1321_zero_crossing_0.
			/// </summary>
			View GetCustomView(int position, View convertView, ViewGroup parent, bool isDropdown) {
				var view = isDropdown ? convertView : null;
				if(view == null) {
					view = isDropdown ? Context.LayoutInflater.Inflate(Resource.Layout.ble13xx_function_list_item_dropdown, parent, false) : Context.LayoutInflater.Inflate(Resource.Layout.ble13xx_function_list_item_vertical, parent, false);
				}

				var value = this[position];
				var zeroCrossingId = Context.Resources.GetIdentifier($"device_1321_zero_crossing_{value}", "string", Context.PackageName);
				view.FindViewById<TextView>(Resource.Id.text2).Text = ((zeroCrossingId > 0) ? Context.Resources.GetString(zeroCrossingId) : null) ?? $"MISSING DESCRIPTION FOR VALUE {value}";
				view.FindViewById<TextView>(Resource.Id.functionDescription).Text = string.Empty;

				if(!isDropdown) {
					view.SetPadding(0, 0, 0, 0);
				}

				return view;
			}
		}
	}

	/// <summary>
	/// Name and description lookups fall back to the bare function tag when the string resource is
	/// absent. Both throw on a null context or function, while DisplayFunction returns quietly for
	/// a null function and skips a null view.
	/// </summary>
	public static class Ble13Helpers {
		public static string GetFunctionName(Context context, Device13xxFunction function) {
			if(context == null) { throw new ArgumentNullException(nameof(context)); }
			if(function == null) { throw new ArgumentNullException(nameof(function)); }
			var functionNameId = context.Resources.GetIdentifier("device_1372_function_name_" + function.Tag, "string", context.PackageName);
			var name = (functionNameId > 0) ? context.Resources.GetString(functionNameId) : null;
			if(name == null) {
				name = function.Tag;
			}
			return name;
		}

		public static string GetFunctionDescription(Context context, Device13xxFunction function) {
			if(context == null) { throw new ArgumentNullException(nameof(context)); }
			if(function == null) { throw new ArgumentNullException(nameof(function)); }
			var functionDescriptionId = context.Resources.GetIdentifier("device_1372_function_description_" + function.Tag, "string", context.PackageName);
			var text = (functionDescriptionId > 0) ? context.Resources.GetString(functionDescriptionId) : null;
			if(text == null) {
				text = function.Tag;
			}
			return text;
		}

		public static void DisplayFunction(Context context, ImageView imageView, TextView textView, string deviceTag, Device13xxFunction function) {
			if(context == null) { throw new ArgumentNullException(nameof(context)); }
			if(function == null) { return; }

			if(textView != null) {
				textView.Text = GetFunctionDescription(context, function);
			}

			if(imageView != null) {
				// The image comes from the device's own asset folder when that folder has the
				// file, and otherwise from the shared ble13xx folder. For device 13S2 and function
				// TP it checks ble13S2 for function_TP.png first.
				var path = context.Resources.Assets.List("ble" + deviceTag).Any(x => x == "function_" + function.Tag + ".png") ? "file:///android_asset/ble" + deviceTag + "/function_" + function.Tag + ".png" : "file:///android_asset/ble13xx/function_" + function.Tag + ".png";
				Picasso.With(context).Load(path).Into(imageView);
			}
		}
	}
}
