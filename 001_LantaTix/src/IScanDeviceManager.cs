/*
 * One-method contract that takes a ScanDevice through SelectDevice.
 */
namespace LantaTix
{
    public interface IScanDeviceManager
    {
        void SelectDevice(LantaTix.Common.ScanDevice device);
    }
}
