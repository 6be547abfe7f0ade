/*
 * Declares a Bluetooth LE contract covering scan start and stop, scan results delivered through an
 * event, and advertising a byte payload.
 */
using System;
using System.Threading.Tasks;

namespace GarlaVia.Mobile
{
    public interface IBluetoothService
    {
        event EventHandler<ScanResultEventArgs> ScanResultReceived;

        bool EnableLeScan(BluetoothServiceLeScanMode mode);

        bool DisableLeScan();

        Task<bool> SendAdvertise(byte[] payload, int ms);
    }
}
