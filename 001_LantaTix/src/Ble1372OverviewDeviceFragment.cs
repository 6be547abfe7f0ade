/*
 * Shows a device's editable name with save, remove and reset buttons, and passes every button
 * press to the hosting activity. That activity must be a Ble1372OverviewActivity, because each
 * handler casts Activity to that type. Device data comes in through UpdateUI, and edits go out
 * through UpdateDeviceName, RemoveDevice or ResetDevice.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using LantaTix.Common;

namespace LantaTix
{
    public class Ble1372OverviewDeviceFragment : Android.Support.V4.App.Fragment
    {
        private Button save;
        private Button remove;
        private Button reset;
        private EditText name;

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var root = inflater.Inflate(Resource.Layout.Ble1372OverviewDeviceFragment, container, false);

            this.name = root.FindViewById<EditText>(Resource.Id.name);
            this.save = root.FindViewById<Button>(Resource.Id.save);
            this.remove = root.FindViewById<Button>(Resource.Id.remove);
            this.reset = root.FindViewById<Button>(Resource.Id.reset);

            this.save.Click += HandleSave;
            this.remove.Click += HandleRemove;
            this.reset.Click += HandleReset;

            return root;
        }

        /// <summary>
        /// This can run before OnCreateView has found the name field. In that case the call does
        /// nothing, and the name stays unshown until a later call.
        /// </summary>
        public void UpdateUI(Device device)
		{
			if (this.name != null)
			{
                this.name.Text = device.Name;
            }
        }

        /// <summary>
        /// Sends the field's text as it stands, with no trimming and no check for an empty name.
        /// </summary>
        void HandleSave(object sender, EventArgs e)
        {
            ((Ble1372OverviewActivity)this.Activity).UpdateDeviceName(this.name.Text);
        }

        void HandleRemove(object sender, EventArgs e)
        {
            ((Ble1372OverviewActivity)this.Activity).RemoveDevice();
        }

        void HandleReset(object sender, EventArgs e)
        {
            ((Ble1372OverviewActivity)this.Activity).ResetDevice();
        }
    }
}
