/*
 * A toggle button that always lays itself out as a square. Its side is the smaller of the sizes
 * offered by the parent's measure specs.
 */
using Android.Widget;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace LantaTix
{
    [Register("lantatix.SquareToggleButton")]
    public class SquareToggleButton : ToggleButton
    {
        public SquareToggleButton(Context context)
            : base(context)
        {
        }

        public SquareToggleButton(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }

        public SquareToggleButton(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);

            // Adding 0.5 to an int and truncating gives the same int, so both sides end up as the
            // smaller size. For example, 200 by 120 becomes 120 by 120, and a zero in either spec
            // yields 0 by 0.
            if (width > (int)(height + (0.5)))
                width = (int)(height + (0.5));
            else
                height = (int)(width + (0.5));

            base.OnMeasure(
                MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly),
                MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly)
            );
        }
    }
}
