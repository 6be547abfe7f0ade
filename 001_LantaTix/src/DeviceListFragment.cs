/*
 * Lists the devices of one group as rows with name, description and picture, with a divider
 * between rows but none after the last. The caller sets the group with SetDeviceGroup before the
 * fragment resumes; OnCreateView only prepares the RecyclerView, and OnResume builds a new adapter
 * from the group's devices each time. Attaching to any activity other than DevicesActivity throws.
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
    public class DeviceListFragment : Fragment
    {
        private DevicesActivity devicesActivity;
        private DeviceGroupInfo deviceGroup;

        class DeviceListAdapter : RecyclerView.Adapter
        {
            readonly DeviceListFragment fragment;
            readonly DeviceInfo[] items;

            public DeviceListAdapter(DeviceListFragment fragment, DeviceInfo[] items)
            {
                this.fragment = fragment;
                this.items = items;

                foreach (var device in items)
                {
                    // The drawable name is "device_" plus the lowercased tag; GetIdentifier
                    // returns 0 when no such drawable exists.
                    device.ResourceId = fragment.Resources.GetIdentifier("device_" + device.Tag.ToLowerInvariant(), "drawable", fragment.Activity.PackageName);
                }
            }

            public override int ItemCount => items.Length;

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var newView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.device_row, parent, false);
                var vh = new DeviceViewHolder(newView);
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
                if (holder is DeviceViewHolder vh)
                {
                    // With three devices only position 2 counts as last and has its divider
                    // hidden.
                    vh.Update(items[position], position == items.Length - 1);
                }
            }
        }

        class DeviceViewHolder : RecyclerView.ViewHolder
        {
            private readonly TextView name;
            private readonly TextView description;
            private readonly ImageView image;
            private readonly View divider;

            public DeviceViewHolder(View itemView) : base(itemView)
            {
                this.name = itemView.FindViewById<TextView>(Resource.Id.text_name);
                this.description = itemView.FindViewById<TextView>(Resource.Id.text_description);
                this.image = itemView.FindViewById<ImageView>(Resource.Id.image_device);
                this.divider = itemView.FindViewById<View>(Resource.Id.divider);
            }

            public void Update(DeviceInfo item, bool isLast)
            {
                name.Text = item.Name;
                description.Text = item.Description;
                // Cancelling the pending load first keeps a recycled row from receiving its
                // previous picture.
                Square.Picasso.Picasso.With(ItemView.Context).CancelRequest(image);
                Square.Picasso.Picasso.With(ItemView.Context).Load(item.ResourceId).Resize(300, 300).OnlyScaleDown().Into(image);
                // Visibility is set both ways because holders are reused between rows.
                divider.Visibility = isLast ? ViewStates.Gone : ViewStates.Visible;
            }
        }

        private RecyclerView list;
        private RecyclerView.Adapter adapter;
        private LinearLayoutManager layoutManager;

        /// <summary>
        /// Must be called before OnResume, which reads the group's devices; this call alone redraws
        /// nothing.
        /// </summary>
        public void SetDeviceGroup(DeviceGroupInfo deviceGroup)
        {
            this.deviceGroup = deviceGroup;
        }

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

            layoutManager = new LinearLayoutManager(Activity);

            list = view.FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = true;
            list.SetLayoutManager(layoutManager);

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // The adapter is rebuilt on every resume, so the list and picture lookups reflect the
            // group as it is when the screen comes back.
            adapter = new DeviceListAdapter(this, deviceGroup.Devices.ToArray());
            list.SetAdapter(adapter);
        }

        private void ItemClick(DeviceInfo item)
        {
        }
    }
}
