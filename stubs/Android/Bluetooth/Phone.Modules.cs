// Stands in for the user's hand at a device in range: holding and letting go of its buttons.
using System;

namespace Host
{
	public static partial class Phone
	{
		/// <summary>Holds (or lets go of) a button of the device in range, as `ble press|release ADDRESS [BUTTON]`.</summary>
		public static void PressBleButton(string address, int button, bool pressed) =>
			Run(() => (Ble.Radio.Find(address) ?? throw new ArgumentException("no BLE device in range at " + address)).Hold(button, pressed));
	}
}
