using Android.Content;
using Android.Gms.Vision;
using Android.Util;
using Android.Views;

namespace LantaTix
{
    /// <summary>
    /// The camera's preview in a scan screen: starts the camera source that feeds its detector.
    /// </summary>
    public class CameraSourcePreview : ViewGroup
    {
        public CameraSourcePreview(Context context, IAttributeSet attrs) : base(context, attrs) {}

        public void Start(CameraSource cameraSource)
        {
            cameraSource.Start();
        }
    }
}
