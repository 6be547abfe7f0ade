/*
 * Feeds a RecyclerView from a UIGenericViewModel's item list and draws section headers, an
 * empty-state row and device-button rows. Items are read live from the view model, and every
 * ModelChanged event redraws the whole list on the UI thread. Each row reports taps through the
 * base adapter's OnClick with its current position. Titles go through a string-resource lookup and
 * fall back to the raw name.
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
using Xamarin.Facebook.Login;
using Android.App;


namespace LantaTix
{
	public class ButtonsPartsListAdapter : BaseRecycleViewAdapter<IDisplayItem>
	{
		/// <summary>
		/// Anything that is not a header or an empty row, including unknown item types, is drawn as
		/// a device button.
		/// </summary>
		const int ItemTypeDeviceButton = 0;
		const int ItemTypeHeader = 1;
		const int ItemTypeEmpty = 2;

		readonly Activity activity;
		readonly UIGenericViewModel viewModel;

		public ButtonsPartsListAdapter(Activity activity, UIGenericViewModel viewModel)
		{
			this.activity = activity;
			this.viewModel = viewModel;

			// RecyclerView must be changed on the UI thread, so the reload is posted there
			// whatever thread raises ModelChanged; with a null activity nothing is refreshed.
			this.viewModel.ModelChanged += (sender, args) => this.activity?.RunOnUiThread(() => NotifyDataSetChanged());
		}

		/// <summary>
		/// Not a copy: each access reads the view model's current list, so counts and positions
		/// match the latest model.
		/// </summary>
		IList<IDisplayItem> Items => viewModel.Items;

		/// <summary>
		/// A null list shows as zero rows.
		/// </summary>
		public override int ItemCount => Items?.Count ?? 0;

		public override int GetItemViewType(int position)
		{
			switch (Items[position].UIItemType)
			{
				case UIListItemType.LocalizableHeader:
					return ItemTypeHeader;
				case UIListItemType.Empty:
					return ItemTypeEmpty;
				case UIListItemType.DeviceButton:
					return ItemTypeDeviceButton;
				default:
					return ItemTypeDeviceButton;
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
				case ItemTypeEmpty:
					{
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_wizard_no_info, parent, false);
						// Empty rows reuse the header holder, with no click callback.
						return new HeaderViewHolder(itemView, null);
					}
				case ItemTypeDeviceButton:
					{
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_device_button_list_device, parent, false);
						return new DeviceButtonViewHolder(itemView, OnClick);
					}
				default:
					{
						var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_device_button_list_device, parent, false);
						return new DeviceButtonViewHolder(itemView, OnClick);
					}
			}
		}

		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			if (holder is HeaderViewHolder vh1)
			{
				// Header and empty rows both bind here, so their items must be PlantItem or the
				// cast throws.
				vh1.Update((PlantItem)Items[position]);
			}

			if (holder is DeviceButtonViewHolder vh3)
			{
				// Device-button rows must implement IDisplayDeviceButton.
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
						// AdapterPosition is -1 (NO_POSITION) while a row is being removed or
						// before layout, so taps at that moment are dropped.
						if (AdapterPosition >= 0)
						{
							onClick(AdapterPosition);
						}
					};
				}
			}

			public void Update(PlantItem item)
			{
				// When the resource lookup returns null, the name is shown as given. ShowAction
				// switches the action icon between visible and Gone.
				string name = UXSupport.GetStringResource(ItemView.Context, item.Name);
				title.Text = name ?? item.Name;
				if (icon != null)
				{
					UXUtils.SetVisible(icon, item.ShowAction, ViewStates.Gone);
				}
			}
		}

		class DeviceButtonViewHolder : RecyclerView.ViewHolder
		{
			string buttonUseCountFormat;
			string buttonNumberFormat;
			private readonly TextView title;
			private readonly TextView subtitle;

			public DeviceButtonViewHolder(View itemView, Action<int> onClick) : base(itemView)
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

				// The formats are read once per holder and reused for each bind.
				buttonNumberFormat = ItemView.Context.Resources.GetString(Resource.String.button_number_fmt);
				buttonUseCountFormat = ItemView.Context.Resources.GetString(Resource.String.button_count_fmt);
			}

			public void Update(IDisplayDeviceButton item)
			{
				var name = UXSupport.GetStringResource(ItemView.Context, item.Name);
				title.Text = name ?? item.Name;

				subtitle.Text = item.Info1 ?? "";
				// The subtitle ends up as either the button number or the use count. Example:
				// ButtonNumber 3 gives string.Format(button_number_fmt, 3); with ButtonNumber and
				// DeviceCount both null it gives the count format with 0.
				if (item.ButtonNumber != null)
				{
					subtitle.Text = string.Format(buttonNumberFormat, item.ButtonNumber);
				}
				else
				{
					subtitle.Text = string.Format(buttonUseCountFormat, item.DeviceCount ?? 0);
				}
				subtitle.Visibility = ViewStates.Visible;
				ItemView.Clickable = true;
			}
		}
	}
}
