using Android.Content;
using Android.Gms.Vision;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace LantaTix
{
    /// <summary>
    /// The Java name lets layout files reference this view as lantatix.GraphicOverlay.
    /// </summary>
    [Register("lantatix.GraphicOverlay")]
    public class GraphicOverlay : View
    {
        // Constructor for AXML
        public GraphicOverlay(Context context)
            : base(context)
        {
            Initialize();
        }

        // Constructor for AXML
        public GraphicOverlay(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            Initialize();
        }

        // Constructor for AXML
        public GraphicOverlay(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            Initialize();
        }

        /// <summary>
        /// Every constructor calls this, so setup is shared however the view is created.
        /// </summary>
        void Initialize()
        {
        }

        public void SetCameraInfo(int min, int max, CameraFacing cameraFacing)
        {
        }

        internal void Clear()
        {
        }
    }
}
