/*
 * RecyclerView adapter that shows a list of device buttons kept in memory and forwards row clicks
 * and delete clicks to the IDeviceButtonManager given to its constructor. The list changes only
 * through Clear and AddRange, and both redraw the whole list with NotifyDataSetChanged. Each row
 * binds through a view holder that fills the name and info text and shows or hides the icon, the
 * delete button and the unused text fields.
 */
using System;
using System.Collections.Generic;

using Android.Views;
using Android.Widget;

using V4 = Android.Support.V4.App;
using V7 = Android.Support.V7.App;
using Android.Support.V7.Widget;

using LantaTix.Configurations;
using LantaTix.Common;

namespace LantaTix
{
	public class DeviceButtonListAdapter : RecyclerView.Adapter {
		public override int ItemCount => items.Count;

		public Common.IDisplayDeviceButton SelectedItem { get; set; }

		private readonly IDeviceButtonManager manager;
		private readonly List<Common.IDisplayDeviceButton> items;

		public DeviceButtonListAdapter (IDeviceButtonManager manager) {
			this.manager = manager;
			this.items = new List<Common.IDisplayDeviceButton> ();
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder (ViewGroup parent, int viewType) {
			var view = LayoutInflater.From (parent.Context).Inflate (Resource.Layout.ListItemDeviceButton, parent, false);
			var vh = new DeviceButtonViewHolder (view);

			// The handlers are attached once for each holder and read AdapterPosition at click
			// time, so a recycled row reports the item it shows now. Clicks while the position is
			// NoPosition are ignored.
			view.Click += (sender, evt) => {
				if (vh.AdapterPosition != RecyclerView.NoPosition)
					manager.DeviceButtonClick (items [vh.AdapterPosition]);
			};
			view.FindViewById<ImageButton> (Resource.Id.deleteButton).Click += (sender, e) => {
				if (vh.AdapterPosition != RecyclerView.NoPosition)
					manager.DeviceButtonDelete (items [vh.AdapterPosition]);
			};

			return vh;
		}

		public override void OnBindViewHolder (RecyclerView.ViewHolder holder, int position) {
			if (holder is DeviceButtonViewHolder buttonHolder)
				buttonHolder.Update (items [position]);
		}

		public void Clear () {
			items.Clear ();
			NotifyDataSetChanged ();
		}

		/// <summary>
		/// Appends to the current items rather than replacing them; to replace the list, call Clear
		/// first.
		/// </summary>
		public void AddRange (IEnumerable<Common.IDisplayDeviceButton> items) {
			foreach (var item in items) {
				this.items.Add (item);
			}

			NotifyDataSetChanged ();
		}

		private class DeviceButtonViewHolder : RecyclerView.ViewHolder {
			private readonly View view;
			private readonly TextView name;
			private readonly TextView description;
			private readonly TextView info1;
			private readonly TextView info2;
			private readonly ImageView icon;
			private readonly ImageButton delete;

			/// <summary>
			/// Format strings read once per holder from resources and filled in by Update.
			/// </summary>
			private readonly string ButtonNumberFormat;
			private readonly string ButtonUseCountFormat;

			public DeviceButtonViewHolder (View itemView) : base (itemView) {
				this.view = itemView;
				this.name = itemView.FindViewById<TextView> (Resource.Id.name);
				this.description = itemView.FindViewById<TextView> (Resource.Id.function);
				this.info1 = itemView.FindViewById<TextView> (Resource.Id.info1);
				this.info2 = itemView.FindViewById<TextView> (Resource.Id.info2);
				this.icon = itemView.FindViewById<ImageView> (Resource.Id.icon);
				this.delete = itemView.FindViewById<ImageButton> (Resource.Id.deleteButton);

				this.ButtonNumberFormat = ItemView.Context.Resources.GetString (Resource.String.device_13xx_info_button_number);
				this.ButtonUseCountFormat = ItemView.Context.Resources.GetString (Resource.String.device_13xx_info_use_count);
			}

			/// <summary>
			/// info1 uses Info1 when it is set; otherwise, if ButtonNumber has a value, the number
			/// format with it (ButtonNumber 3 gives that format with 3); otherwise the use-count
			/// format with DeviceCount, or 0 when that is null.
			/// </summary>
			public void Update (Common.IDisplayDeviceButton item) {
				name.Text = item.Name;
				info1.Text = item.Info1 ?? "";

				if (item.ButtonNumber.HasValue || item.Info1 != null) {
					info1.Text = item.Info1 ?? string.Format (ButtonNumberFormat, item.ButtonNumber);
				} else {
					info1.Text = string.Format (ButtonUseCountFormat, item.DeviceCount ?? 0);
				}

				info1.Visibility = ViewStates.Visible;

				// The icon is visible only when ShowIcon is true and Icon is not null.
				if (!item.ShowIcon || item.Icon == null) {
					icon.Visibility = ViewStates.Gone;
				} else {
					icon.Visibility = ViewStates.Visible;
				}

				// Invisible keeps the button's space in the layout, so rows line up whether or not
				// the action is shown.
				delete.Visibility = item.ShowAction ? ViewStates.Visible : ViewStates.Invisible;
				description.Visibility = ViewStates.Gone;
				info2.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// Implemented by the owner of the adapter; it receives the item whose row or delete button
		/// was tapped.
		/// </summary>
		public interface IDeviceButtonManager {
			void DeviceButtonClick (Common.IDisplayDeviceButton item);
			void DeviceButtonDelete (Common.IDisplayDeviceButton item);
		}
	}
}
