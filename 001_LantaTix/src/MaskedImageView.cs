/*
 * Image view that draws its picture inside an oval fitted to the view's bounds, on a white oval
 * background. The path and paint are built once, and the oval is rebuilt on every draw so it
 * follows size changes.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;

using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;

namespace LantaTix
{
    [Register("lantatix.MaskedImageView")]
    public class MaskedImageView : ImageView
    {
        Path mPath;
        Paint mPaint;

        public MaskedImageView(Context context) : base(context) 
        {
            Initialize();
        }

        public MaskedImageView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) 
        {
            Initialize();
        }

        public MaskedImageView(Context context, Android.Util.IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) 
        {
            Initialize();
        }

        void Initialize()
        {
            // Without this call a view may skip OnDraw, and the mask would never be applied.
            SetWillNotDraw(false);

            mPaint = new Paint(PaintFlags.AntiAlias);
            mPaint.SetStyle(Paint.Style.Fill);
            mPaint.Color = Color.White;

            mPath = new Path();

            // path clipping needs software rendering before API 18

            if ((int)Build.VERSION.SdkInt < 18)
                SetLayerType(LayerType.Software, null);
        }

        protected override void OnDraw(Canvas canvas)
        {
            mPath.Reset();
            // Resetting first keeps ovals from earlier draws from piling up in the path. The oval
            // always matches the current Width and Height.
            mPath.AddOval(new RectF(0, 0, Width, Height), Android.Graphics.Path.Direction.Ccw);

            canvas.Save();

            // draw the mask path

            canvas.DrawPath(mPath, mPaint);

            // The white oval is drawn before clipping, and the image is then drawn only inside the
            // same oval. Save and Restore keep this clip from reaching anything the canvas draws
            // later.
            canvas.ClipPath(mPath);

            base.OnDraw(canvas);

            // restore the saved canvas

            canvas.Restore();
        }
    }
}
