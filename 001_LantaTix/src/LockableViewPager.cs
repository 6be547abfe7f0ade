/*
 * ViewPager that can be frozen. While IsLocked is true, swipes are neither intercepted nor
 * handled, so the user cannot change pages by touch.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;

using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;

namespace LantaTix
{
    [Register("lantatix.LockableViewPager")]
    public class LockableViewPager : ViewPager
    {
        public LockableViewPager(Context context) : base(context) {}

        public LockableViewPager(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) {}

        public bool IsLocked { get; set; }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            // Returning false without calling the base class lets touches pass through to the
            // child views and keeps the pager from starting a drag.
            return !IsLocked && base.OnInterceptTouchEvent(ev);
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            return !IsLocked && base.OnTouchEvent(e);
        }
    }
}
