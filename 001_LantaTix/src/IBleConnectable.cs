/*
 * Contract for objects bound to a BleService: connect and disconnect callbacks, plus action
 * handlers taking either a device name or a characteristic UUID with data.
 */
using Android.Bluetooth;

namespace LantaTix
{
    public interface IBleConnectable
    {
        BleService Service { get; }
        void OnServiceConnected(BleService service);
        void OnServiceDisconnected();
        void ProcessAction(string action, GattStatus status, string deviceName);
        void ProcessAction(string action, GattStatus status, Java.Util.UUID uuid, byte[] data);
    }
}
