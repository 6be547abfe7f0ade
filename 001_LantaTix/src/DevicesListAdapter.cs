/*
 * Feeds a RecyclerView from a DevicesViewModel and draws section headers with an icon and device
 * rows with a title and subtitle. The list is read from the view model on each access and fully
 * redrawn on the UI thread whenever ModelChanged is raised. Taps reach the base adapter's OnClick
 * with the row's current position.
 */
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.Core.Content;
using LantaTix.Common;
using Square.Picasso;
using System;
using System.Collections.Generic;
using Android.Runtime;
using Android.App;
using Xamarin.Facebook.Login;

namespace LantaTix
{
	public class DevicesListAdapter : BaseRecycleViewAdapter<IDisplayItem>
	{
		const int ItemTypeDevice = 0;
		/// <summary>
		/// Any item type other than a header, including unknown ones, maps to ItemTypeDevice.
		/// </summary>
		const int ItemTypeHeader = 4;

		readonly Activity activity;
		readonly DevicesViewModel viewModel;

		public DevicesListAdapter(Activity activity, DevicesViewModel viewModel)
		{
			this.activity = activity;
			this.viewModel = viewModel;

			// Posts the full reload to the UI thread, as RecyclerView changes require.
			this.viewModel.ModelChanged += (sender, args) => this.activity?.RunOnUiThread(() => NotifyDataSetChanged());
		}

		IList<IDisplayItem> Items => viewModel.Items;

		public override int ItemCount => Items?.Count ?? 0;

		public override int GetItemViewType(int position)
		{
			switch (Items[position].UIItemType)
			{
				case UIListItemType.LocalizableHeader:
					return ItemTypeHeader;
				case UIListItemType.Device:
					return ItemTypeDevice;
				default:
					return ItemTypeDevice;
			}
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			if (viewType == ItemTypeDevice)
			{
				var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_device_button_list_device, parent, false);
				return new DeviceViewHolder(itemView, OnClick);
			}
			if (viewType == ItemTypeHeader)
			{
				var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_home_section, parent, false);
				return new HeaderViewHolder(itemView, OnClick);
			}
			throw new InvalidOperationException("unknown viewType: " + viewType);
		}

		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			if (holder is DeviceViewHolder vh)
			{
				// Non-header items must be PlantDeviceInfoItem and headers must be PlantItem, or
				// the casts throw.
				vh.Update((PlantDeviceInfoItem)Items[position]);
			}

			if (holder is HeaderViewHolder vh1)
			{
				vh1.Update((PlantItem)Items[position]);
			}
		}

		public override IDisplayItem GetItem(int position)
		{
			return Items[position];
		}

		class HeaderViewHolder : RecyclerView.ViewHolder
		{
			private readonly TextView title;
			private readonly ImageView icon;

			public HeaderViewHolder(View itemView, Action<int> onClick) : base(itemView)
			{
				title = itemView.FindViewById<TextView>(Resource.Id.list_home_title);

				icon = itemView.FindViewById<ImageView>(Resource.Id.list_home_icon);
				if (icon != null)
				{
					icon.Click += (sender, e) =>
					{
						// Taps arriving while AdapterPosition is -1 (NO_POSITION) are dropped.
						if (AdapterPosition >= 0)
						{
							onClick(AdapterPosition);
						}
					};
				}
			}

			public void Update(PlantItem item)
			{
				string name = UXSupport.GetStringResource(ItemView.Context, item.Name);
				title.Text = name ?? item.Name;
				// icon is not null-checked here, so the item_home_section layout must contain
				// list_home_icon. The item's Icon is turned into a drawable id by
				// GetDrawableResourceId.
				icon.SetImageResource(UXSupport.GetDrawableResourceId(ItemView.Context, item.Icon));
			}
		}

		class DeviceViewHolder : RecyclerView.ViewHolder
		{
			private readonly TextView title;
			private readonly TextView subtitle;

			public DeviceViewHolder(View itemView, Action<int> onClick) : base(itemView)
			{
				itemView.Click += (sender, e) =>
				{
					if (AdapterPosition >= 0)
					{
						onClick(AdapterPosition);
					}
				};

				title = itemView.FindViewById<TextView>(Resource.Id.item_title);
				subtitle = itemView.FindViewById<TextView>(Resource.Id.item_subtitle);
			}

			public void Update(PlantDeviceInfoItem item)
			{
				string name = UXSupport.GetStringResource(ItemView.Context, item.Name);
				// Falls back to the raw name when the resource lookup returns null; a null Info1
				// leaves the subtitle empty.
				title.Text = name ?? item.Name;
				subtitle.Text = item.Info1 ?? "";
				subtitle.Visibility = ViewStates.Visible;
				ItemView.Clickable = true;
			}
		}
	}
}
