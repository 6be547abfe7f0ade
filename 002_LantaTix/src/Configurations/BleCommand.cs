namespace LantaTix.Configurations
{
	/// <summary>
	/// Command codes written to the commands characteristic, under the names the device set-up
	/// uses.
	/// </summary>
	public enum BleCommand : byte
	{
		Channel = 0x01,
		FinderButtonConfiguration = BleDeviceData.CommandButtonMode,
		Create = BleDeviceData.CommandAssociateMasterKey,
		Slave = BleDeviceData.CommandAssociateSlaveKey,
		Cyphered = BleDeviceData.CommandAssociateEnocean,
		VirtualButton = BleDeviceData.CommandAssociateScenario,
		VirtualButtonIndex = BleDeviceData.CommandClearScenario
	}
}
