/*
 * Lists nearby Bluetooth LE scan results in a RecyclerView and passes the one the user taps to the
 * host activity through IScanDeviceManager. The host drives it. Clear empties the list and shows
 * the progress indicator. Each Add merges a result by device address, re-sorts by signal strength
 * and hides the indicator, and NoBle shows the no-device message. The nested adapter owns the item
 * list and maps taps back to items by RecyclerView position, while the view holder caches a row's
 * views and its RSSI format string.
 */
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Android.Content;
using System;
using LantaTix.Common;

namespace LantaTix
{
    public class BleDevicesFragment : Fragment
    {
        public const string TAG = "BleDevicesFragment";

        private IScanDeviceManager bleDevicesActivity;

        private BleDevicesAdapter adapter;
        private RecyclerView list;
        private LinearLayoutManager layoutManager;

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);

            // The host activity must implement IScanDeviceManager, otherwise this cast throws when
            // the fragment is attached.
            bleDevicesActivity = (IScanDeviceManager)context;
        }

        public override void OnDetach()
        {
            base.OnDetach();

            // Cleared so that taps arriving after detachment are dropped by ItemClick instead of
            // reaching the old host.
            bleDevicesActivity = null;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.BleDevicesFragment, container, false);

            adapter = new BleDevicesAdapter(this);
            layoutManager = new LinearLayoutManager(Activity);
            list = view.FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);

            return view;
        }

        public void Clear()
        {
            // Clear, Add and NoBle all go through View, so they may only be called once
            // OnCreateView has returned and while the view still exists.
            adapter.Clear();
            View.FindViewById<View>(Resource.Id.progress).Visibility = ViewStates.Visible;			// プログレスバー表示
        }

        public void Add(ScanDevice item)
        {
            adapter.Add(item);
            View.FindViewById<View>(Resource.Id.progress).Visibility = ViewStates.Gone;				// プログレスバー非表示
        }

        public void NoBle()
        {
            View.FindViewById<TextView>(Resource.Id.text).SetText(Resource.String.msg_device_none);
        }

        private void ItemClick(ScanDevice item)
        {
            // デバイスリスト押下時に呼び出し
            if (bleDevicesActivity != null)
                bleDevicesActivity.SelectDevice(item);
        }

        private class BleDevicesAdapter : RecyclerView.Adapter
        {
            private readonly BleDevicesFragment fragment;
            private readonly List<ScanDevice> items;

            public BleDevicesAdapter(BleDevicesFragment fragment)
            {
                this.fragment = fragment;
                items = new List<ScanDevice>();
            }

            public override int ItemCount => items.Count;

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var view = LayoutInflater.From(parent.Context)
                    .Inflate(Resource.Layout.BleDevicesFragmentItem, parent, false);

                view.Click += (sender, e) =>
                {
                    // The position is looked up when the click happens rather than captured when
                    // the row is created, because holders are recycled and rows move on every
                    // re-sort. NoPosition means the view is not bound to an item, so that click is
                    // ignored.
                    var position = fragment.list.GetChildAdapterPosition(view);
                    if (position != RecyclerView.NoPosition)
                        fragment.ItemClick(items[position]);
                };

                return new BleDeviceViewHolder(view);
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                var viewHolder = holder as BleDeviceViewHolder;
                viewHolder?.Update(items[position]);
            }

            public void Clear()
            {
                items.Clear();
                NotifyDataSetChanged();
            }

            public void Add(ScanDevice item)
            {
                // 既に登録されているデバイスの場合は上書き
                var device = items.SingleOrDefault(x => x.Device.Address == item.Device.Address);
                // This merge keeps addresses unique, so SingleOrDefault finds at most one match,
                // and a repeated device is updated in place rather than added twice.
                if (device != null)
                    device.Update(item);
                else
                    items.Add(item);

                // RSSIの強い順にソート
                items.Sort((a, b) => b.Rssi - a.Rssi);
                // The comparer sorts by descending RSSI: for a = -70 and b = -40 it returns 30, so
                // -40 comes first. Any row may move in the sort, so the whole list is redrawn.
                NotifyDataSetChanged();
            }

        }// End of BleDevicesAdapter class

        private class BleDeviceViewHolder : RecyclerView.ViewHolder
        {
            private readonly TextView name;
            private readonly TextView address;
            private readonly TextView rssi;
            private readonly ImageView locked;
            private readonly string rssiFormat;

            public BleDeviceViewHolder(View itemView) : base(itemView)
            {
                name = itemView.FindViewById<TextView>(Resource.Id.name);
                address = itemView.FindViewById<TextView>(Resource.Id.address);
                rssi = itemView.FindViewById<TextView>(Resource.Id.rssi);
                locked = itemView.FindViewById<ImageView>(Resource.Id.locked);
                // The format string is read once per holder, so binding a row needs no resource
                // lookup.
                rssiFormat = itemView.Resources.GetString(Resource.String.rssi_format);
            }

            public void Update(ScanDevice item)
            {
                name.Text = item.Name;
                address.Text = item.Device.Address;

                rssi.Text = string.Format(rssiFormat, item.Rssi);

                // The lock icon takes no space unless the device reports IsLocked.
                locked.Visibility = item.IsLocked ? ViewStates.Visible : ViewStates.Gone;
            }

        }// End of BleDeviceViewHolder class

    }// End of BleDevicesFragment class
}
