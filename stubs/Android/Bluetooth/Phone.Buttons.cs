// Stands in for what the user reads off a device in range: the code printed on its label.
namespace Host
{
	public static partial class Phone
	{
		/// <summary>The code on the label of the device at the address (an EnOcean switch's QR code), or null.</summary>
		public static string BleDeviceLabel(string address) => (Ble.Radio.Find(address) as Ble.EnoceanButton)?.Label;
	}
}
