/*
 * Shows the device groups whose hardware is available as a two-column grid of cards, each with the
 * group's series name, a picture and a hardware badge. OnCreateView fetches the groups through a
 * Platform that is disposed right after, and the adapter resolves each group's picture once,
 * before any card is bound. Attaching to any activity other than DevicesActivity throws.
 */
using System;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using LantaTix.Common;

namespace LantaTix
{
    public class DeviceGroupListFragment : Fragment
    {
        private DevicesActivity devicesActivity;

        class DeviceGroupAdapter : RecyclerView.Adapter
        {
            readonly DeviceGroupListFragment fragment;
            readonly DeviceGroupInfo[] items;

            public DeviceGroupAdapter(DeviceGroupListFragment fragment, DeviceGroupInfo[] items)
            {
                this.fragment = fragment;
                this.items = items;

                foreach (var device in items)
                {
                    // The drawable name is "device_" plus the lowercased tag of the group's first
                    // device, so each group needs at least one device; a tag "AB12" looks up
                    // device_ab12. GetIdentifier returns 0 when no such drawable exists.
                    device.ResourceId = fragment.Resources.GetIdentifier("device_" + device.Devices[0].Tag.ToLowerInvariant(), "drawable", fragment.Activity.PackageName);
                }
            }

            public override int ItemCount => items.Length;

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var newView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.device_cell, parent, false);
                var vh = new DeviceGroupViewHolder(newView);
                newView.Click += delegate
                {
                    // The position is read at click time, so a recycled holder reports the item it
                    // currently shows.
                    fragment.ItemClick(items[vh.AdapterPosition]);
                };
                return vh;
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                if (holder is DeviceGroupViewHolder vh)
                {
                    vh.Update(items[position]);
                }
            }
        }

        class DeviceGroupViewHolder : RecyclerView.ViewHolder
        {
            private readonly TextView name;
            private readonly ImageView image;
            private readonly ImageView hardware;

            public DeviceGroupViewHolder(View itemView) : base(itemView)
            {
                name = itemView.FindViewById<TextView>(Resource.Id.text_name);
                image = itemView.FindViewById<ImageView>(Resource.Id.image_device);
                hardware = itemView.FindViewById<ImageView>(Resource.Id.image_hardware);
            }

            public void Update(DeviceGroupInfo item)
            {
                name.Text = item.Series;
                // Cancelling the pending load first keeps a recycled view from receiving the
                // picture of the item it showed before.
                Square.Picasso.Picasso.With(ItemView.Context).CancelRequest(image);
                // OnlyScaleDown shrinks larger images to fit 300 by 300 but never enlarges smaller
                // ones.
                Square.Picasso.Picasso.With(ItemView.Context).Load(item.ResourceId).Resize(300, 300).OnlyScaleDown().Into(image);
                // Only the values NFC and BLE set a badge.
                if (item.Hardware == "NFC")
                {
                    Square.Picasso.Picasso.With(ItemView.Context).CancelRequest(hardware);
                    Square.Picasso.Picasso.With(ItemView.Context).Load(Resource.Drawable.ic_nfc).Resize(300, 300).OnlyScaleDown().Into(hardware);
                }
                if (item.Hardware == "BLE")
                {
                    Square.Picasso.Picasso.With(ItemView.Context).CancelRequest(hardware);
                    Square.Picasso.Picasso.With(ItemView.Context).Load(Resource.Drawable.ic_bluetooth).Resize(300, 300).OnlyScaleDown().Into(hardware);
                }
            }
        }

        private DeviceGroupAdapter adapter;
        private RecyclerView list;
        private GridLayoutManager layoutManager;

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            devicesActivity = context as DevicesActivity;
            if (devicesActivity == null)
            {
                throw new NotSupportedException("activity should be a DevicesActivity instance");
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_device_list, container, false);

            using (var platform = new Platform(Activity))
            {
                // Groups are filtered once here; the grid keeps this set for the life of the view.
                var groups = LanviVex.GetDeviceGroups(platform).Where(x => x.IsHardwareAvailable).ToArray();
                adapter = new DeviceGroupAdapter(this, groups);
            }

            layoutManager = new GridLayoutManager(Activity, 2);

            var space = UXUtils.DpToPx(Activity, 8);
            list = view.FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);
            list.AddItemDecoration(new GridSpacingItemDecoration(2, space, space));

            return view;
        }

        private void ItemClick(DeviceGroupInfo item)
        {
        }
    }
}
