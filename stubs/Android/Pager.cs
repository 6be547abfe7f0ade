// Stands in for AndroidX ViewPager and its fragment adapters: every page's fragment is made, the current page is shown.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using AndroidX.Fragment.App;

namespace AndroidX.ViewPager.Widget
{
	public class ViewPager : ViewGroup
	{
		PagerAdapter adapter;
		int currentItem;

		public ViewPager(Context context) : base(context)
		{
		}

		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public PagerAdapter Adapter
		{
			get => adapter;
			set
			{
				for (int position = 0; adapter != null && position < adapter.Items.Count; position++)
					adapter.DestroyItem(this, position, adapter.Items[position]);
				RemoveAllViews();
				adapter = value;
				// A null adapter throws here, whereas Android's ViewPager accepts null to empty
				// the pager.
				adapter.pager = this;
				Looper.MainLooper.Post(adapter.Populate);
			}
		}

		public int CurrentItem
		{
			get => currentItem;
			set
			{
				if (currentItem == value)
					return;
				// The value is not clamped to the range of pages, as Android's ViewPager does.
				currentItem = value;
				PageSelected?.Invoke(this, new PageSelectedEventArgs(value));
			}
		}

		public event EventHandler<PageSelectedEventArgs> PageSelected;

		internal override void Enter(string text) => CurrentItem = int.Parse(text);

		internal override IEnumerable<View> ShownChildren => Children.Skip(currentItem).Take(1);

		internal override string Shown => "page " + currentItem + " of " + adapter?.Count + ": " + adapter?.GetPageTitleFormatted(currentItem);

		public class PageSelectedEventArgs : EventArgs
		{
			internal PageSelectedEventArgs(int position)
			{
				Position = position;
			}

			public int Position { get; }
		}
	}

	public abstract class PagerAdapter : Java.Lang.Object
	{
		internal readonly List<Java.Lang.Object> Items = new List<Java.Lang.Object>();
		internal ViewPager pager;

		public abstract int Count { get; }

		public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;

		public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => null;

		public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
		{
		}

		public void NotifyDataSetChanged() => Populate();

		/// <summary>Makes every page, as a pager with all pages in reach would.</summary>
		internal void Populate()
		{
			for (int position = Items.Count; position < Count && pager.Adapter == this; position++)
				Items.Add(InstantiateItem(pager, position));
		}
	}
}

namespace AndroidX.Fragment.App
{
	public abstract class FragmentStatePagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
	{
		readonly FragmentManager manager;

		protected FragmentStatePagerAdapter(FragmentManager fm)
		{
			manager = fm;
		}

		public abstract Fragment GetItem(int position);

		public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
		{
			var fragment = GetItem(position);
			// Each page gets a frame of its own, whereas Android's FragmentStatePagerAdapter adds
			// every page's fragment to the pager itself.
			var view = new Android.Widget.FrameLayout(container.Context) { Id = -1 - position };
			container.AddView(view);
			manager.BeginTransaction().Add(view.Id, fragment).Commit();
			return fragment;
		}

		public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => manager.BeginTransaction().Remove((Fragment)@object).Commit();
	}
}

namespace AndroidX.ViewPager.Widget
{
	public class PagerTabStrip : ViewGroup
	{
		public PagerTabStrip(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public void SetTabIndicatorColorResource(int resId)
		{
		}
	}
}
