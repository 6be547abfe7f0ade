/*
 * Describes the BLE side of a device family: command byte codes, the UUIDs addressed on the
 * device, and per-family limits that subclasses supply through the abstract name lengths and
 * button count. Create maps a device tag to the matching subclass. The name helpers then use the
 * subclass lengths when they turn user-entered names into bytes.
 */
using System;
using LantaTix.Common;

namespace LantaTix.Configurations {
    public abstract class BleDeviceData {

        public const byte CommandButtonMode = 0x10;

        public const byte CommandName = 0x40;

        public const byte CommandAssociateMasterKey = 0x50;
        public const byte CommandAssociateSlaveKey = 0x51;
        public const byte CommandClearMasterKey = 0x52;
        public const byte CommandClearSlaveKey = 0x53;
        /// <summary>
        /// CmdReset has the same value as CommandClearMasterKey, so the two cannot both be case
        /// labels in one switch over a command byte.
        /// </summary>
        public const byte CmdReset = CommandClearMasterKey;

        public const byte CommandAssociateEnocean = 0x60;
        public const byte CommandClearEnocean = 0x61;
        public const byte CommandClearAllEnoceans = 0x62;

        public const byte CommandAssociateScenario = 0x63;
        public const byte CommandClearScenario = 0x64;

        public const byte CommandCheckKeyMaster = 0x70;
        /// <summary>
        /// CmdDataIO has the same value as CommandCheckKeyMaster, so a command byte alone cannot
        /// tell them apart.
        /// </summary>
        public const byte CmdDataIO = CommandCheckKeyMaster;
        public const byte CommandCheckKeySlave = 0x71;
        public const byte CommandCheckKeyEnocean = 0x72;
        
        public static readonly Guid UuidDevice = Guid.Parse("d973f2e0-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidCommands = Guid.Parse("d973f2e2-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidChannel1 = Guid.Parse("d973f2e3-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidChannel2 = Guid.Parse("d973f2e4-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidFirmwareWrite = Guid.Parse("d973f2e5-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidFirmwareCheck = Guid.Parse("d973f2e6-b19e-11e2-9e96-0800200c9a66");
        public static readonly Guid UuidWriteDelay = Guid.Parse("d973f2e7-b19e-11e2-9e96-0800200c9a66");
        
        public abstract int DeviceNameLength { get; }
        
        public abstract int ChannelNameLength { get; }
        
        public abstract int GetSupportedButtonsCount(int channel);

        protected BleDeviceData() {}
        
        /// <summary>
        /// The length limit comes from the subclass, so the same name can give different bytes for
        /// different device families.
        /// </summary>
        public byte[] GetValidDeviceNameBytes(string name) {
            return DeviceSupport.GetNameBytes(name, DeviceNameLength);
        }

        public byte[] GetValidChannelNameBytes(string name) {
            return DeviceSupport.GetNameBytes(name, ChannelNameLength);
        }
        
        /// <summary>
        /// Unknown tags throw NotSupportedException, but 1YP2 is accepted and gets null, so callers
        /// must check the result before using it. The two-channel 13xx class and Device15xxData
        /// receive the tag.
        /// </summary>
        public static BleDeviceData Create(Device device) {
            switch (device.Tag) {
                case "1321": return new Device13xx1ChData();
                case "1372":
                case "1322":
                case "13S2": return new Device13xx2ChData(device.Tag);
                case "1571":
                case "1521":
                case "1521LED": return new Device15xxData(device.Tag);
                case "1YP2": return null; 
                default:
                    throw new NotSupportedException("Device " + device.Tag + " doesn't support common BLE device data");
            } 
        }
    }
}
