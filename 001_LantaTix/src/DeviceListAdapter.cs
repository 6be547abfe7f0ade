/*
 * Holds a RecyclerView adapter over IDisplayDevice rows, which are identified by Device.Address.
 * Scan results arrive through Update, which appends unseen addresses and refreshes known ones at
 * most once every 150 ms per address. AddRange runs many updates silently and then does one full
 * refresh. Each row is a spacer or a device row, chosen by IsSpacer; device rows bind through
 * DeviceViewHolder and pass row taps and delete-button taps to the activity given to the
 * constructor, if it implements IDeviceManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;

using LantaTix.Common;

namespace LantaTix
{
    public class DeviceListAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// View-type codes returned by GetItemViewType and tested in OnCreateViewHolder; any type
        /// other than the spacer inflates a device row.
        /// </summary>
        private const int ItemTypeDevice = 0;
        private const int ItemTypeSpacer = 1;

        /// <summary>
        /// Stored as a plain Activity and cast to IDeviceManager only when a tap happens, so an
        /// activity without that interface simply ignores taps.
        /// </summary>
        private readonly Activity manager;
        private readonly List<IDisplayDevice> items;
        /// <summary>
        /// Maps each address to the DateTime.Now ticks of its last applied update, for throttling.
        /// Clear does not empty it, so the throttle carries over between scans.
        /// </summary>
        private readonly Dictionary<string, long> lastUpdate;

        public DeviceListAdapter(Activity manager)
        {
            this.manager = manager;
            this.items = new List<IDisplayDevice>();
            this.lastUpdate = new Dictionary<string, long>();
        }

        public override int ItemCount { get { return this.items.Count; } }

        public override int GetItemViewType(int position)
        {
            if (this.items[position].IsSpacer)
            {
                return ItemTypeSpacer;
            }
            else
            {
                return ItemTypeDevice;
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            if (viewType == ItemTypeSpacer)
            {
                return new SpacerViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.list_item_spacer, parent, false));
            }
            else
            {
                var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.scan_item, parent, false);
                var vh = new DeviceViewHolder(itemView);

                // Handlers are attached once per created holder, not on each bind, so
                // AdapterPosition is read at tap time to find the row's current item; NoPosition,
                // for a row being removed or not yet laid out, ignores the tap.
                itemView.Click += (sender, evt) =>
                {
                    if (vh.AdapterPosition != RecyclerView.NoPosition)
                    {
                        if (this.manager is IDeviceManager)
                        {
                            ((IDeviceManager)this.manager).DeviceClick(this.items[vh.AdapterPosition]);
                        }
                    }
                };

                itemView.FindViewById<ImageButton>(Resource.Id.delete).Click += (sender, e) =>
                {
                    if (vh.AdapterPosition != RecyclerView.NoPosition)
                    {
                        if (this.manager is IDeviceManager)
                        {
                            ((IDeviceManager)this.manager).DeviceDelete(this.items[vh.AdapterPosition]);
                        }
                    }
                };

                return vh;
            }
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Spacer holders are not DeviceViewHolder, so the cast gives null and nothing is bound
            // for them.
            var vh = holder as DeviceViewHolder;
            if (vh != null)
            {
                vh.Update(this.items[position]);
            }
        }

        public void Clear()
        {
            this.items.Clear();
            // A full refresh is used because every row is removed at once.
            this.NotifyDataSetChanged();
        }

        /// <summary>
        /// Appends without an address check or a notification, so the caller must notify the
        /// RecyclerView.
        /// </summary>
        public void Add(IDisplayDevice item)
        {
            this.items.Add(item);
        }

        /// <summary>
        /// Each item goes through Update with notifications suppressed, and one
        /// NotifyDataSetChanged then covers all inserts and changes.
        /// </summary>
        public void AddRange(IEnumerable<IDisplayDevice> items)
        {
            foreach (var item in items)
            {
                this.Update(item, true);
            }

            this.NotifyDataSetChanged();
        }

        public IDisplayDevice Find(IDisplayDevice item)
        {
            // SingleOrDefault throws InvalidOperationException if two entries share an address;
            // Update's add path keeps addresses unique, but Add does not check.
            return this.items.SingleOrDefault(x => x.Device.Address == item.Device.Address);
        }

        public void Update(IDisplayDevice item, bool dontNotify = false)
        {
            // Matching uses the address only; a known entry keeps its stored instance and is
            // updated in place through its own Update, so objects returned by Find stay current.
            var index = this.items.FindIndex(x => x.Device.Address == item.Device.Address);
            if (index >= 0)
            {
                // Ticks are 100 ns units, so 1,500,000 ticks is 150 ms. Example: updates at 0, 100
                // and 200 ms on an address with no stored time give applied (no entry), skipped
                // (100 ≤ 150) and applied (200 > 150). Skipped data is dropped, not queued, and
                // the add path stores no time, so the first update after an insert always applies.
                var now = DateTime.Now.Ticks;
                long updated;
                if (!this.lastUpdate.TryGetValue(item.Device.Address, out updated) || now - updated > 1500000)
                {
                    this.lastUpdate[item.Device.Address] = now;
                    this.items[index].Update(item);
                    if (!dontNotify)
                    {
                        this.NotifyItemChanged(index);
                    }
                }
            }
            else
            {
                this.items.Add(item);
                if (!dontNotify)
                {
                    // New addresses always go at the end, so the inserted position is Count - 1.
                    this.NotifyItemInserted(this.items.Count - 1);
                }
            }
        }

        /// <summary>
        /// Looks up the child views once per holder so binding a recycled row needs no FindViewById
        /// calls; the RSSI format string is also read once.
        /// </summary>
        private class DeviceViewHolder : RecyclerView.ViewHolder
        {
            private readonly View view;
            private readonly TextView name;
            private readonly TextView description;
            private readonly TextView info1;
            private readonly TextView info2;
            private readonly ImageView icon;
            private readonly ImageButton delete;
            private readonly string rssiFormat;

            public DeviceViewHolder(View itemView)
                : base(itemView)
            {
                this.view = itemView;
                this.name = itemView.FindViewById<TextView>(Resource.Id.name);
                this.description = itemView.FindViewById<TextView>(Resource.Id.description);
                this.info1 = itemView.FindViewById<TextView>(Resource.Id.info1);
                this.info2 = itemView.FindViewById<TextView>(Resource.Id.info2);
                this.icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
                this.delete = itemView.FindViewById<ImageButton>(Resource.Id.delete);

                this.rssiFormat = itemView.Resources.GetString(Resource.String.format_rssi);
            }

            public void Update(IDisplayDevice item)
            {
                this.name.Text = item.Name;
                // A null Info1 is shown as empty text so a recycled row doesn't keep the previous
                // device's text.
                this.info1.Text = item.Info1 ?? "";

                if (item.Description != null)
                {
                    // The description goes through the same RSSI format string that Info2 uses
                    // when ShowRssi is set.
                    this.description.Text = string.Format(this.rssiFormat, item.Description);
                    this.description.Visibility = ViewStates.Visible;
                }
                else
                {
                    this.description.Visibility = ViewStates.Gone;
                }

                // ShowRssi chooses formatted or raw Info2; in the formatted case a null Info2 is
                // passed to string.Format as a null argument, which formats as empty.
                if (item.ShowRssi)
                {
                    this.info2.Text = string.Format(this.rssiFormat, item.Info2);
                }
                else
                {
                    this.info2.Text = item.Info2 ?? "";
                }

                // The icon shows only when ShowIcon is set and Icon is non-null; only its
                // visibility changes here.
                if (!item.ShowIcon || item.Icon == null)
                {
                    this.icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    this.icon.Visibility = ViewStates.Visible;
                }

                if (!item.ShowIcon || item.Icon == null)
                {
                    this.icon.Visibility = ViewStates.Gone;
                }
                else
                {
                    this.icon.Visibility = ViewStates.Visible;
                }

                this.delete.SetVisible(false);

                // All four text colours are set in both branches, so a recycled row never keeps
                // the other state's colours.
                if (item.IsVisible)
                {
                    this.name.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_name));
                    this.description.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_description));
                    this.info1.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_info));
                    this.info2.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_info));
                }
                else
                {
                    this.name.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_disabled));
                    this.description.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_disabled));
                    this.info1.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_disabled));
                    this.info2.SetTextColor(this.view.Resources.GetColor(Resource.Color.text_device_disabled));
                }
            }
        }

        private class SpacerViewHolder : RecyclerView.ViewHolder
        {
            public SpacerViewHolder(View itemView)
                : base(itemView)
            {
            }
        }

        /// <summary>
        /// Implemented by the activity given to the constructor, which receives row taps and
        /// delete-button taps with the tapped item.
        /// </summary>
        public interface IDeviceManager
        {
            void DeviceClick(IDisplayDevice item);
            void DeviceDelete(IDisplayDevice item);
        }
    }
}
