// Stands in for the old Android Support libraries (V4, V7, Design): the AndroidX and Material stand-ins under their old names.
using Android.Content;
using Android.Util;

namespace Android.Support.V4.App
{
	public class Fragment : AndroidX.Fragment.App.Fragment
	{
	}

	public abstract class FragmentStatePagerAdapter : AndroidX.Fragment.App.FragmentStatePagerAdapter
	{
		protected FragmentStatePagerAdapter(AndroidX.Fragment.App.FragmentManager fm) : base(fm)
		{
		}
	}
}

namespace Android.Support.V4.View
{
	public class ViewPager : AndroidX.ViewPager.Widget.ViewPager
	{
		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}

namespace Android.Support.V7.App
{
	public class AppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
	{
	}
}

namespace Android.Support.V7.Widget
{
	public class Toolbar : AndroidX.AppCompat.Widget.Toolbar
	{
		public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class RecyclerView : AndroidX.RecyclerView.Widget.RecyclerView
	{
		public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class LinearLayoutManager : AndroidX.RecyclerView.Widget.LinearLayoutManager
	{
		public LinearLayoutManager(Context context) : base(context)
		{
		}
	}

	public class DividerItemDecoration : AndroidX.RecyclerView.Widget.DividerItemDecoration
	{
		public DividerItemDecoration(Context context, int orientation) : base(context, orientation)
		{
		}
	}
}

namespace Android.Support.Design.Widget
{
	/// <summary>The tabs of a pager's pages; the pager itself shows and switches the page.</summary>
	public class TabLayout : Views.ViewGroup
	{
		public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		/// <summary>
		/// Does nothing in this stub; the real TabLayout builds its tabs from the pager adapter's
		/// page titles and keeps the selected tab in step with the pager.
		/// </summary>
		public void SetupWithViewPager(AndroidX.ViewPager.Widget.ViewPager viewPager)
		{
		}
	}

	public class FloatingActionButton : Google.Android.Material.FloatingActionButton.FloatingActionButton
	{
		public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}
}
