namespace LantaTix.Configurations {
    /// <summary>
    /// Commands a new device is set up with, by what they carry; the codes are BleDeviceData's.
    /// </summary>
    public enum BleCommand : byte {
        Channel = 0x01,
        FinderButtonConfiguration = BleDeviceData.CommandButtonMode,
        Create = BleDeviceData.CommandAssociateMasterKey,
        Slave = BleDeviceData.CommandAssociateSlaveKey,
        Cyphered = BleDeviceData.CommandAssociateEnocean,
        VirtualButton = BleDeviceData.CommandAssociateScenario,
        VirtualButtonIndex = BleDeviceData.CommandClearScenario
    }
}
