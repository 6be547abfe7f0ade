// Stands in for what the user holds in front of the phone's camera: a QR code.
using System.Linq;

namespace Host
{
	public static partial class Phone
	{
		/// <summary>Holds a QR code with the text in front of the camera for a second, as `barcode TEXT`.</summary>
		public static void ShowBarcode(string text) =>
			Run(() => Android.Gms.Vision.CameraSource.See(new byte[] { 0 }.Concat(System.Text.Encoding.UTF8.GetBytes(text)).ToArray()));
	}
}
