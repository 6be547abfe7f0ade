/*
 * An ImageView that is always as tall as it is wide, registered under a Java name so that layouts
 * can reference it.
 */
using Android.Runtime;
using Android.Util;
using Android.Content;
using Android.Widget;

namespace LantaTix
{
    [Register("lantatix.SquareImageView")]
    public class SquareImageView : ImageView
    {
        public SquareImageView (Context context) : base(context)
        {
            Initialize();
        }

        public SquareImageView (Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public SquareImageView (Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {

        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
            // The base measurement runs first so that MeasuredWidth holds the width the layout
            // allowed. The height then copies that width and ignores heightMeasureSpec.
            SetMeasuredDimension(MeasuredWidth, MeasuredWidth);
        }

    }
}
