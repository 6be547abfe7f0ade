/*
 * Scans a QR code with the back camera and returns its raw text to the caller under the
 * SCAN_RESULT extra. OnCreate builds the detector and camera source when camera permission is
 * already held; otherwise it asks for permission and builds them when the grant arrives, while a
 * denial closes the screen. The preview starts in OnResume and stops in OnPause, and the camera
 * source and detector are released in OnDestroy. Frames pass through InvertDetector, which inverts
 * some of them so that light-on-dark codes can be read too, before results reach
 * ReceiveDetections.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Gms.Vision;
using Android.Gms.Vision.Barcodes;
using Android.OS;
using Android.Util;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using System;
using System.Runtime.InteropServices;
using Console = System.Console;

namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ScanActivity : BaseActivity, Detector.IProcessor
    {
        /// <summary>
        /// Request codes for the permission prompt and the Play Services error dialog; only the
        /// first is checked when a result comes back.
        /// </summary>
        private const int REQUEST_PERMISSIONS = 10001;
        private const int REQUEST_HANDLE_GSM = 10002;

        private CameraSource cameraSource;
        private CameraSourcePreview preview;
        private Detector detector;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.ScanActivity);
            SetupUI();
            SetupCamera(false);
        }

        protected override void OnResume()
        {
            base.OnResume();
            StartCameraSource();
        }

        protected override void OnPause()
        {
            base.OnPause();
            cameraSource?.Stop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (cameraSource != null)
            {
                cameraSource.Release();
                cameraSource = null;
            }
            if (detector != null)
            {
                detector.Release();
                detector = null;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            if (requestCode == REQUEST_PERMISSIONS)
            {
                // An empty grantResults array, which Android sends when the request is
                // interrupted, counts as a denial and finishes the screen.
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    SetupCamera(true);
                }
                else
                {
                    Finish();
                }
                return;
            }
        }

        protected override void SetupUI()
        {
            Title = Resources.GetString(Resource.String.scan_device_title);
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);
            preview = FindViewById<CameraSourcePreview>(Resource.Id.preview);
        }

        private bool CheckForPermissions()
        {
            bool hasPermission = ContextCompat.CheckSelfPermission(this, Manifest.Permission.Camera) == Permission.Granted;
            if (!hasPermission)
            {
                string[] permissions = new[] { Manifest.Permission.Camera };
                ActivityCompat.RequestPermissions(this, permissions, REQUEST_PERMISSIONS);
                return false;
            }
            return true;
        }

        private void SetupCamera(bool permissionsGranted = false)
        {
            // Without a grant this returns after starting the request, and cameraSource stays null
            // until OnRequestPermissionsResult calls back with true.
            if (!permissionsGranted && !CheckForPermissions()) return;
            
            detector = new InvertDetector(new BarcodeDetector.Builder(this).SetBarcodeFormats(BarcodeFormat.QrCode).Build());
            detector.SetProcessor(this);

            // The requested preview size is the full display in pixels, for example 1080 by 2340
            // on such a screen.
            DisplayMetrics metrics = new DisplayMetrics();
            WindowManager.DefaultDisplay.GetMetrics(metrics);

            cameraSource = new CameraSource.Builder(this, detector)
                .SetFacing(CameraFacing.Back)
                .SetAutoFocusEnabled(true)
                .SetRequestedFps(15.0f)
                .SetRequestedPreviewSize(metrics.WidthPixels, metrics.HeightPixels)
                .Build();
        }

        private void StartCameraSource()
        {
            // When Play Services is missing or outdated, its resolution dialog is shown, and the
            // preview is still started below if a camera source exists.
            int permission = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (permission != ConnectionResult.Success)
            {
                GoogleApiAvailability.Instance.GetErrorDialog(this, permission, REQUEST_HANDLE_GSM).Show();
            }
            // cameraSource is null while permission is pending or after OnDestroy, so nothing is
            // started in those cases.
            if (cameraSource != null)
            {
                preview.Start(cameraSource);
            }
        }

        void Detector.IProcessor.ReceiveDetections(Detector.Detections detections)
        {
            if (detections != null)
            {
                for (int i = 0; i < detections.DetectedItems.Size(); i++)
                {
                    var code = detections.DetectedItems.ValueAt(i) as Barcode;
                    if (code != null)
                    {
                        var data = new Intent();
                        // The raw value is returned as it is, with no check of its content.
                        data.PutExtra("SCAN_RESULT", code.RawValue);
                        SetResult(Result.Ok, data);
                        Finish();
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is freed here; the detector and camera source are released in OnDestroy.
        /// </summary>
        void Detector.IProcessor.Release()
        {
        }

        /// <summary>
        /// Wraps the barcode detector and feeds it colour-inverted copies of some frames, so codes
        /// on a dark background can also be found.
        /// </summary>
        private class InvertDetector : Detector
        {
            private readonly BarcodeDetector innerDetector;
            /// <summary>
            /// buffer is a managed copy of the frame bytes and frmbuf is a direct buffer of the
            /// same size. Both are reused across frames and replaced when a larger frame arrives.
            /// </summary>
            private byte[] buffer;
            private Java.Nio.ByteBuffer frmbuf;
            private int frameCount;
            private bool released;
            /// <summary>
            /// Keeps Release from changing the released flag while a frame is being processed on
            /// another thread.
            /// </summary>
            private object releaseLock = new object();

            public InvertDetector(BarcodeDetector barcodeDetector)
            {
                innerDetector = barcodeDetector;
            }

            public override SparseArray Detect(Frame frame)
            {
                frameCount++;
                lock (releaseLock)
                {
                    // After Release an empty result is returned, so the released inner detector is
                    // not called.
                    if (released)
                    {
                        return new SparseArray();
                    }
                    // Frames alternate in groups of five. For frameCount 1 to 4 the remainder is
                    // below 5 and the frame is inverted, 5 to 9 pass unchanged, 10 to 14 are
                    // inverted again, and so on.
                    if ((frameCount % 10) < 5)
                    {
                        var imageBuf = frame.GrayscaleImageData;
                        // The limit of the grayscale buffer is taken as the number of bytes to
                        // copy and invert.
                        int limit = imageBuf.Limit();
                        if (buffer == null || buffer.Length < limit)
                        {
                            frmbuf?.Dispose();
                            buffer = new byte[limit];
                            frmbuf = Java.Nio.ByteBuffer.AllocateDirect(buffer.Length);
                            Console.WriteLine("ALLOCATED BUFFER: Length = {0} ", buffer.Length);
                        }

                        // Rewind makes Put copy the frame from its first byte, and Clear resets
                        // frmbuf so the copy lands at its start.
                        imageBuf.Rewind();
                        frmbuf.Clear();
                        frmbuf.Put(imageBuf);
                        frmbuf.Rewind();
                        // The native address of the direct buffer lets Marshal.Copy move all the
                        // bytes into the managed array, and back again below, in one call each.
                        Marshal.Copy(frmbuf.GetDirectBufferAddress(), buffer, 0, limit);

                        // Each byte becomes 255 minus itself, so 0 becomes 255 and 200 becomes 55,
                        // turning light-on-dark codes into dark-on-light ones.
                        for (int i = 0; i < limit; i++)
                        {
                            byte v = buffer[i];
                            // invert colors
                            buffer[i] = (byte)(255 - v);
                        }

                        Marshal.Copy(buffer, 0, frmbuf.GetDirectBufferAddress(), limit);

                        // The rebuilt frame keeps the original width and height and is declared
                        // NV21.
                        frame = new Frame.Builder()
                                .SetImageData(frmbuf, frame.GetMetadata().Width, frame.GetMetadata().Height, (int)ImageFormatType.Nv21)
                                .Build();
                        return innerDetector.Detect(frame);
                    }
                    else
                    {
                        return innerDetector.Detect(frame);
                    }
                }
            }

            /// <summary>
            /// Operational state and focus are passed through, so CameraSource sees the values of
            /// the inner detector.
            /// </summary>
            public override bool IsOperational => innerDetector.IsOperational;

            public override bool SetFocus(int id)
            {
                return innerDetector.SetFocus(id);
            }

            public override void Release()
            {
                // Taking the lock waits for any Detect call already running, so the direct buffer
                // is disposed below only after that call is done with it.
                lock (releaseLock)
                {
                    released = true;
                }
                innerDetector.Release();
                if (frmbuf != null)
                {
                    frmbuf.Dispose();
                    frmbuf = null;
                }
            }
        }
    }
}
