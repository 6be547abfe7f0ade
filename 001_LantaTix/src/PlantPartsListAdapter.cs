/*
 * Feeds a RecyclerView from a PlantPartsViewModel whose list mixes section headers, empty-state
 * rows, discovered devices and three kinds of button rows. Each item type maps to its own
 * view-type code and layout, and an unknown type throws instead of falling back. Device rows show
 * an optional RSSI line and are greyed out when not visible. Button rows show extra info, a button
 * number or a use count, and finder buttons get the same visible/inactive colouring. The list is
 * read live from the view model and redrawn on the UI thread on every ModelChanged; taps go to the
 * base adapter's OnClick with the row position.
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

namespace LantaTix
{
	public class PlantPartsListAdapter : BaseRecycleViewAdapter<IDisplayItem>
	{
		/// <summary>
		/// Each item type has its own code; virtual and device buttons share a layout but keep
		/// separate codes.
		/// </summary>
		const int ItemTypeDevice = 0;
		const int ItemTypeVirtualButton = 1;
		const int ItemTypeDeviceButton = 2;
		const int ItemTypeFinderButton = 3;
		const int ItemTypeHeader = 4;
		const int ItemTypeEmpty = 5;

		readonly Activity activity;
		readonly PlantPartsViewModel viewModel;

		public PlantPartsListAdapter(Activity activity, PlantPartsViewModel viewModel)
		{
			this.activity = activity;
			this.viewModel = viewModel;

			// Posts the full reload to the UI thread, whatever thread raises ModelChanged.
			this.viewModel.ModelChanged += (sender, args) => this.activity?.RunOnUiThread(() => NotifyDataSetChanged());
		}

		/// <summary>
		/// Typed as List, so the view model's Items has to be a List&lt;IDisplayItem&gt;.
		/// </summary>
		private List<IDisplayItem> Items => viewModel.Items;

		public override int ItemCount => Items?.Count ?? 0;

		public override int GetItemViewType(int position)
		{
			switch (Items[position].UIItemType)
			{
				case UIListItemType.LocalizableHeader:
					return ItemTypeHeader;
				case UIListItemType.Empty:
					return ItemTypeEmpty;
				case UIListItemType.Device:
					return ItemTypeDevice;
				case UIListItemType.VirtualButton:
					return ItemTypeVirtualButton;
				case UIListItemType.DeviceButton:
					return ItemTypeDeviceButton;
				case UIListItemType.FinderButton:
					return ItemTypeFinderButton;
				default:
					// Any UIListItemType without a case here throws, so a new type needs a case
					// here and in OnCreateViewHolder.
					throw new InvalidOperationException("Unknown item type: " + Items[position].UIItemType);
			}
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			switch (viewType)
			{
				case ItemTypeHeader:
					{
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_wizard_icon, parent, false);
						return new HeaderViewHolder(itemView, OnClick);
					}
				case ItemTypeDevice:
					{
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_discover, parent, false);
						return new DeviceViewHolder(itemView, OnClick);
					}
				// Virtual and device buttons share one holder and one layout.
				case ItemTypeVirtualButton:
				case ItemTypeDeviceButton:
					{
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_device_button_list_device, parent, false);
						return new DeviceButtonViewHolder(itemView, OnClick);
					}
				case ItemTypeFinderButton:
					{
						// Finder buttons use the discover layout, which gives the holder the
						// second subtitle line it colours.
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_discover, parent, false);
						return new DeviceButtonViewHolder(itemView, OnClick);
					}
				case ItemTypeEmpty:
					{
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_wizard_no_info, parent, false);
						// Empty rows reuse the header holder, with no click callback.
						return new HeaderViewHolder(itemView, null);
					}
				default:
					throw new InvalidOperationException("Unknown view type: " + viewType);
			}
		}

		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			if (holder is DeviceViewHolder vh)
			{
				// The casts follow the view type: Device items must be PlantDevice, header and
				// empty items must be PlantItem, and all button kinds must be
				// IDisplayDeviceButton.
				vh.Update((PlantDevice)Items[position]);
			}

			if (holder is HeaderViewHolder vh1)
			{
				vh1.Update((PlantItem)Items[position]);
			}

			if (holder is DeviceButtonViewHolder vh3)
			{
				vh3.Update((IDisplayDeviceButton)Items[position]);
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
			}
		}

		class DeviceButtonViewHolder : RecyclerView.ViewHolder
		{
			string buttonUseCountFormat;
			string buttonNumberFormat;
			/// <summary>
			/// The root view is kept for reading colours from its Resources.
			/// </summary>
			private readonly View view;
			private readonly TextView name;
			private readonly TextView info1;
			private readonly TextView info2;

			public DeviceButtonViewHolder(View itemView, Action<int> onClick) : base(itemView)
			{
				itemView.Click += (sender, e) =>
				{
					if (AdapterPosition >= 0)
					{
						onClick(AdapterPosition);
					}
				};

				view = itemView;
				name = itemView.FindViewById<TextView>(Resource.Id.item_title);
				info1 = itemView.FindViewById<TextView>(Resource.Id.item_subtitle);
				info2 = itemView.FindViewById<TextView>(Resource.Id.item_subtitle2);

				// The formats are read once per holder and reused for each bind.
				buttonNumberFormat = ItemView.Context.Resources.GetString(Resource.String.button_number_fmt);
				buttonUseCountFormat = ItemView.Context.Resources.GetString(Resource.String.button_count_fmt);
			}

			public void Update(IDisplayDeviceButton item)
			{
				var name = UXSupport.GetStringResource(ItemView.Context, item.Name);
				this.name.Text = name ?? item.Name;

				this.info1.Text = item.Info1 ?? "";
				// Info1 takes precedence over the button number, and the use count appears only
				// when both are null. Example: Info1 null and ButtonNumber 2 give the number
				// format with 2; both null with DeviceCount null give the count format with 0.
				if (item.ButtonNumber != null || item.Info1 != null)
				{
					info1.Text = item.Info1 ?? string.Format(buttonNumberFormat, item.ButtonNumber);
				}
				else
				{
					info1.Text = string.Format(buttonUseCountFormat, item.DeviceCount ?? 0);
				}
				info1.Visibility = ViewStates.Visible;
				// Only finder rows touch info2 and the text colours; info2 is written only when
				// Info2 has non-blank text.
				if (item.UIItemType == UIListItemType.FinderButton)
				{
					if(!string.IsNullOrWhiteSpace(item.Info2))
					{
						info2.Text = item.Info2 ?? "";
					}
					// IsVisible selects the highlighted colours; otherwise all three lines use the
					// inactive colour.
					if (item.IsVisible)
					{
						this.name.SetTextColor(view.Resources.GetColor(Resource.Color.recommendation_section_color));
						info1.SetTextColor(view.Resources.GetColor(Resource.Color.subtitle_color));
						info2.SetTextColor(view.Resources.GetColor(Resource.Color.subtitle_color));
					}
					else
					{
						this.name.SetTextColor(view.Resources.GetColor(Resource.Color.nearby_inactive_text_color));
						info1.SetTextColor(view.Resources.GetColor(Resource.Color.nearby_inactive_text_color));
						info2.SetTextColor(view.Resources.GetColor(Resource.Color.nearby_inactive_text_color));
					}
				}
				ItemView.Clickable = true;
			}
		}

		class DeviceViewHolder : RecyclerView.ViewHolder
		{
			private readonly View view;
			private readonly TextView name;
			private readonly TextView info1;
			private readonly TextView info2;
			private readonly ImageView action;
			private readonly string rssiFormat;

			public DeviceViewHolder(View itemView, Action<int> onClick) : base(itemView)
			{
				// Clickable is set here and again on each bind.
				itemView.Clickable = true;
				itemView.Click += (sender, e) =>
				{
					if (AdapterPosition >= 0)
					{
						onClick(AdapterPosition);
					}
				};

				view = itemView;
				name = itemView.FindViewById<TextView>(Resource.Id.item_title);
				info1 = itemView.FindViewById<TextView>(Resource.Id.item_subtitle);
				info2 = itemView.FindViewById<TextView>(Resource.Id.item_subtitle2);
				action = itemView.FindViewById<ImageView>(Resource.Id.item_action_finish);
				// Read once per holder for the RSSI line.
				rssiFormat = itemView.Resources.GetString(Resource.String.rssi_published_fmt);
			}

			public void Update(PlantDevice item)
			{
				// The name is shown as given, without the string-resource lookup the other holders
				// use.
				name.Text = item.Name;
				info1.Text = item.Info1 ?? "";
				// With ShowRssi, Info2 is wrapped in the RSSI format; otherwise Info2 is shown as
				// given, or empty when null.
				if (item.ShowRssi)
				{
					info2.Text = string.Format(rssiFormat, item.Info2);
				}
				else
				{
					info2.Text = item.Info2 ?? "";
				}
				// Visible devices get the highlighted colours; the others get the inactive colour
				// on all three lines.
				if (item.IsVisible)
				{
					name.SetTextColor(view.Resources.GetColor(Resource.Color.recommendation_section_color));
					info1.SetTextColor(view.Resources.GetColor(Resource.Color.subtitle_color));
					info2.SetTextColor(view.Resources.GetColor(Resource.Color.subtitle_color));
				}
				else
				{
					name.SetTextColor(view.Resources.GetColor(Resource.Color.nearby_inactive_text_color));
					info1.SetTextColor(view.Resources.GetColor(Resource.Color.nearby_inactive_text_color));
					info2.SetTextColor(view.Resources.GetColor(Resource.Color.nearby_inactive_text_color));
				}
				ItemView.Clickable = true;
			}
		}
	}
}
