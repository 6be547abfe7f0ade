/*
 * Adds nothing to BleDeviceEncoder; the 1YP2 tag maps to it.
 */
using LantaTix.Common;

namespace LantaTix.Configurations {
    public class Device1YxxEncoder : BleDeviceEncoder {}
}
