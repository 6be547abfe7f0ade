/*
 * Shows one channel of the device on a tab: its name, function, timing values and buttons to test,
 * configure or associate buttons. The hosting Ble1372OverviewActivity pushes data into it through
 * UpdateUI and receives its button actions. The channel number arrives in the fragment arguments;
 * pressing and releasing the test button sends a button press and then a release.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
	public class Ble1372OverviewFragment : Android.Support.V4.App.Fragment
	{
		/// <summary>
		/// Read from the arguments in OnCreateView; stays 0 if no arguments were given.
		/// </summary>
		int channel;

		Android.Views.View deviceInfo;

		Android.Views.View buttonsGroup;

		Android.Views.View t1Group;

		Android.Views.View t2Group;

		Android.Views.View rGroup;

		Android.Widget.Button configure;

		Android.Widget.Button buttons;

		Android.Widget.Button test;

		Android.Widget.TextView name;

		Android.Widget.TextView functionName;

		Android.Widget.TextView t1;

		Android.Widget.TextView t2;

		Android.Widget.TextView r;

		Android.Widget.TextView masterKeyError;

		Android.Widget.TextView bothChannelsMessage;

		Android.Widget.ImageView functionImage;

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate (Resource.Layout.ble1372_channel, container, false);
			if (Arguments != null) {
				this.channel = Arguments.GetInt (Parameters.DeviceChannel);
			}

			this.deviceInfo = view.FindViewById (Resource.Id.deviceinfo);
			this.buttonsGroup = view.FindViewById (Resource.Id.buttons_group);
			this.t1Group = view.FindViewById (Resource.Id.t1_group);
			this.t2Group = view.FindViewById (Resource.Id.t2_group);
			this.rGroup = view.FindViewById (Resource.Id.r_group);
			this.functionImage = view.FindViewById<ImageView> (Resource.Id.function_image);
			this.configure = view.FindViewById<Button> (Resource.Id.configure);
			this.buttons = view.FindViewById<Button> (Resource.Id.buttons);
			this.test = view.FindViewById<Button> (Resource.Id.test);
			this.name = view.FindViewById<TextView> (Resource.Id.name);
			this.functionName = view.FindViewById<TextView> (Resource.Id.function_name);
			this.t1 = view.FindViewById<TextView> (Resource.Id.t1);
			this.t2 = view.FindViewById<TextView> (Resource.Id.t2);
			this.r = view.FindViewById<TextView> (Resource.Id.r);
			this.masterKeyError = view.FindViewById<TextView> (Resource.Id.mastakeykey_error);
			this.bothChannelsMessage = view.FindViewById<TextView> (Resource.Id.both_channels_message);

			this.buttons.Click += (object sender, System.EventArgs args) => {
				((Ble1372OverviewActivity)Activity).AssociateButton (channel);
			};

			this.configure.Click += (object sender, System.EventArgs args) => {
				((Ble1372OverviewActivity)Activity).Configure (channel);
			};

			test.Touch += HandleTestTouch;

			return view;
		}

		/// <summary>
		/// Throws on null data. Returns silently when the views do not exist yet, since the
		/// activity may call this before OnCreateView has run.
		/// </summary>
		public void UpdateUI (string tag, Device13xx2ChData data, int buttonsCount)
		{
			if (data == null) {
				throw new System.ArgumentNullException (nameof (data));
			}
			if (name == null) {
				return;
			}

			var fun = data.GetFunction (channel);
			// For channel 2, the channel 1 function decides the layout: if it is channel 1 only,
			// this page shows a notice instead of device details, and if it is channel 1 single
			// button, testing and associating buttons are disabled.
			if (channel == 2) {
				var fun1 = data.GetFunction (1);
				if (fun1.IsChannel1Only) {
					UXUtils.SetVisible (deviceInfo, false);
					UXUtils.SetVisible (bothChannelsMessage, true);
				} else {
					UXUtils.SetVisible (deviceInfo, true);
					UXUtils.SetVisible (bothChannelsMessage, false);
				}
				this.test.Enabled = !fun1.IsChannel1SingleButton;
				this.buttons.Enabled = !fun1.IsChannel1SingleButton;
			} else {
				UXUtils.SetVisible (bothChannelsMessage, false);
			}
			name.Text = channel == 1 ? data.Ch1Name : data.Ch2Name;

			test.SetText (channel == 1 ? Resource.String.overview_test1 : Resource.String.overview_test2);
			buttons.Text = string.Format (Resources.GetString (Resource.String.overview_buttons), buttonsCount);

			var funName = Ble1372Helpers.GetFunctionName (this.Activity, fun);
			functionName.Text = fun.Tag + " - " + funName;
			UXUtils.SetVisible (t1Group, fun.HasParameterT1);
			// Tag "13S2" always shows the T2 and R rows, whatever the function says.
			UXUtils.SetVisible (t2Group, fun.HasParameterT2 || tag == "13S2");
			UXUtils.SetVisible (rGroup, tag == "13S2");

			using (var platform = new Platform (this.Activity)) {
				// Every value is taken from the Ch1 or Ch2 fields according to this page's
				// channel.
				t1.Text = Device13xxData.FormatT (platform, channel == 1 ? data.Ch1T1 : data.Ch2T1);
				t2.Text = Device13xxData.FormatT (platform, channel == 1 ? data.Ch1T2 : data.Ch2T2);
				r.Text = Device13xxData.FormatT (platform, channel == 1 ? data.Ch1R : data.Ch2R);
			}

			Ble1372Helpers.DisplayFunction (Activity, functionImage, null, fun);

			// The button controls need the master key; without it the error text is shown in their
			// place.
			UXUtils.SetVisible (buttonsGroup, ((Ble1372OverviewActivity)Activity).HasMasterKey);
			UXUtils.SetOppositeVisibility (masterKeyError, buttonsGroup);
		}

		void HandleTestTouch (object sender, View.TouchEventArgs e)
		{
			if (e.Event.Action == MotionEventActions.Down) {
				((Ble1372OverviewActivity)Activity).SendTest (channel, true);
				e.Handled = true;
			}
			// Cancel also sends a release, so an interrupted gesture does not leave the button
			// pressed.
			if (e.Event.Action == MotionEventActions.Up || e.Event.Action == MotionEventActions.Cancel) {
				((Ble1372OverviewActivity)Activity).SendTest (channel, false);
				e.Handled = true;
			}
		}
	}
}
