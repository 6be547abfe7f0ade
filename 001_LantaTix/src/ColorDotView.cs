/*
 * Custom view that fills its whole bounds with one anti-aliased color, giving a circle when the
 * view is square. The paint is set up once in every constructor, and the color is read again on
 * each draw.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace LantaTix
{
    [Register("lantatix.ColorDotView")]
    public class ColorDotView : View
    {
        Paint mPaint;

        Color mColor;

        public ColorDotView(Context context) : base(context) 
        {
            Initialize();
        }

        public ColorDotView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) 
        {
            Initialize();
        }

        public ColorDotView(Context context, Android.Util.IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) 
        {
            Initialize();
        }

        void Initialize()
        {
            mPaint = new Paint(PaintFlags.AntiAlias);
            mPaint.SetStyle(Paint.Style.Fill);
        }

        public Color Color
        {
            get { return mColor; }
            // Setting the color does not trigger a redraw here; the new value is used the next
            // time Draw runs.
            set { mColor = value; }
        }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);

            mPaint.Color = Color;
            // A 360-degree arc drawn with a fill-style paint and useCenter false fills the oval
            // inscribed in the view rectangle. For example, a 20×20 view gets a filled circle 20
            // pixels across.
            canvas.DrawArc(new RectF(0, 0, Width, Height), 0, 360, false, mPaint);
        }
    }
}
