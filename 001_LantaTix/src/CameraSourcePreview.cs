using Android.Content;
using Android.Gms.Vision;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace LantaTix
{
    /// <summary>
    /// The camera preview of the scan screen: the camera source is started into the surface this
    /// view holds. The Java name lets layout files reference it as lantatix.CameraSourcePreview.
    /// </summary>
    [Register("lantatix.CameraSourcePreview")]
    public class CameraSourcePreview : ViewGroup
    {
        private readonly SurfaceView surfaceView;

        public CameraSourcePreview(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            surfaceView = new SurfaceView(context);
            AddView(surfaceView);
        }

        public void Start(CameraSource cameraSource)
        {
            cameraSource.Start(surfaceView.Holder);
        }
    }
}
