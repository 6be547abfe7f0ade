/*
 * Mutable record describing one classified BLE advertisement, which BluetoothService fills in and
 * delivers to subscribers through ScanResultEventArgs.
 */
namespace GarlaVia.Mobile
{
    public class ScanDevice
    {
        public string Tag { get; set; }

        public string Address { get; set; }

        public string Name { get; set; }

        public byte[] Data { get; set; }

        public int FirmwareVersion { get; set; }

        public bool IsRepeater { get; set; }

        public bool IsCommand { get; set; }

        public bool IsNoise { get; set; }

        public string HwAddress { get; set; }
    }
}
