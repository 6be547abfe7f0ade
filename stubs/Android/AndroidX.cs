// Stands in for AndroidX AppCompat, ConstraintLayout and RecyclerView.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.AppCompat.App
{
	public class AppCompatActivity : Fragment.App.FragmentActivity
	{
		public ActionBar SupportActionBar { get; private set; }

		public void SetSupportActionBar(Widget.Toolbar toolbar)
		{
			SupportActionBar = new ActionBar(toolbar);
		}
	}

	public class ActionBar : Java.Lang.Object
	{
		readonly Widget.Toolbar toolbar;

		internal ActionBar(Widget.Toolbar toolbar)
		{
			this.toolbar = toolbar;
		}

		public string Title
		{
			get => toolbar.Title;
			set => toolbar.Title = value;
		}

		public void SetTitle(int resId) => Title = toolbar.Resources.GetString(resId);

		public void SetHomeButtonEnabled(bool enabled)
		{
		}

		/// <summary>
		/// Both home-button settings do nothing in this stub, while AppCompat shows or hides the up
		/// arrow in the action bar.
		/// </summary>
		public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
		{
		}
	}
}

namespace AndroidX.AppCompat.Widget
{
	public class Toolbar : ViewGroup
	{
		public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public string Title { get; set; }

		internal override string Shown => Title == null ? null : "\"" + Title + "\"";
	}
}

namespace AndroidX.ConstraintLayout.Widget
{
	public class ConstraintLayout : ViewGroup
	{
		public ConstraintLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}

namespace AndroidX.RecyclerView.Widget
{
	public class RecyclerView : ViewGroup
	{
		public const int NoPosition = -1;
		Adapter adapter;
		List<ViewHolder> holders = new List<ViewHolder>();
		bool layoutPosted;

		public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public bool HasFixedSize { get; set; }

		public LayoutManager GetLayoutManager() => layoutManager;

		LayoutManager layoutManager;

		public void SetLayoutManager(LayoutManager layout)
		{
			layoutManager = layout;
		}

		public Adapter GetAdapter() => adapter;

		public void SetAdapter(Adapter adapter)
		{
			if (this.adapter != null)
				this.adapter.recyclers.Remove(this);
			this.adapter = adapter;
			adapter?.recyclers.Add(this);
			RequestItems();
		}

		public void AddItemDecoration(ItemDecoration decor)
		{
		}

		public void ScrollToPosition(int position)
		{
		}

		public int GetChildAdapterPosition(View child) => holders.FindIndex(h => h.ItemView == child);

		internal override IEnumerable<View> Children => holders.Select(h => h.ItemView);

		/// <summary>Asks the adapter for a holder per position on the next pass of the UI loop, as a layout pass would.</summary>
		internal void RequestItems()
		{
			if (layoutPosted)
				return;
			layoutPosted = true;
			// Every position gets a new holder on each pass and no holder is reused, while
			// RecyclerView binds only the visible rows and recycles their holders.
			Looper.MainLooper.Post(() =>
			{
				layoutPosted = false;
				foreach (var old in holders)
					old.position = NoPosition;
				holders = new List<ViewHolder>();
				for (int position = 0; adapter != null && position < adapter.ItemCount; position++)
				{
					var holder = adapter.OnCreateViewHolder(this, adapter.GetItemViewType(position));
					holder.position = position;
					holder.ItemView.Parent = this;
					holders.Add(holder);
					adapter.OnBindViewHolder(holder, position);
				}
			});
		}

		public abstract class Adapter : Java.Lang.Object
		{
			internal readonly List<RecyclerView> recyclers = new List<RecyclerView>();

			public abstract int ItemCount { get; }

			public virtual int GetItemViewType(int position) => 0;

			public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

			public abstract void OnBindViewHolder(ViewHolder holder, int position);

			public void NotifyDataSetChanged() => recyclers.ForEach(r => r.RequestItems());

			/// <summary>
			/// Each kind of change notice rebuilds the whole list in this stub, unlike
			/// RecyclerView, which updates only the position it is given.
			/// </summary>
			public void NotifyItemChanged(int position) => NotifyDataSetChanged();

			public void NotifyItemInserted(int position) => NotifyDataSetChanged();

			public void NotifyItemRemoved(int position) => NotifyDataSetChanged();
		}

		public abstract class ViewHolder : Java.Lang.Object
		{
			internal int position = NoPosition;

			protected ViewHolder(View itemView)
			{
				ItemView = itemView;
			}

			public View ItemView { get; }

			public int AdapterPosition => position;
		}

		public abstract class LayoutManager : Java.Lang.Object
		{
		}

		public abstract class ItemDecoration : Java.Lang.Object
		{
			public virtual void GetItemOffsets(Android.Graphics.Rect outRect, View view, RecyclerView parent, State state)
			{
			}
		}

		public class State : Java.Lang.Object
		{
		}
	}

	public class LinearLayoutManager : RecyclerView.LayoutManager
	{
		public const int Vertical = 1;

		public LinearLayoutManager(Context context)
		{
		}

		public int Orientation => Vertical;
	}

	public class GridLayoutManager : LinearLayoutManager
	{
		/// <summary>
		/// The span count is ignored, so a grid is laid out as a single vertical list here.
		/// </summary>
		public GridLayoutManager(Context context, int spanCount) : base(context)
		{
		}
	}

	public class DividerItemDecoration : RecyclerView.ItemDecoration
	{
		public DividerItemDecoration(Context context, int orientation)
		{
		}
	}
}

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static int GetColor(Context context, int id) => context.Resources.GetColor(id).ToArgb;

		/// <summary>
		/// The stub always answers Granted, while Android reports Denied until the user grants the
		/// permission.
		/// </summary>
		public static Android.Content.PM.Permission CheckSelfPermission(Context context, string permission) => Android.Content.PM.Permission.Granted;
	}
}

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		/// <summary>Every permission is granted, as the user would.</summary>
		public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
			Looper.MainLooper.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Android.Content.PM.Permission.Granted).ToArray()));
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string Camera = "android.permission.CAMERA";
		}
	}
}
