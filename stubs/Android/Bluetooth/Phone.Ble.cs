// Stands in for the phone's surroundings over BLE: the host API that puts simulated devices in range and takes them out.
namespace Host
{
	public static partial class Phone
	{
		/// <summary>Puts a factory-fresh device of the model in range, as `ble add MODEL ADDRESS [firmware]`.</summary>
		public static void AddBleDevice(string model, string address, int firmware = 0) => Run(() => Ble.Radio.Add(Ble.SimulatedDevice.Create(model, address, firmware)));

		/// <summary>Takes the device out of range; its connections drop.</summary>
		public static void RemoveBleDevice(string address) => Run(() => Ble.Radio.Remove(address));
	}
}
