namespace LantaTix
{
	/// <summary>
	/// What the phone's awake advert asks of the devices it names: the byte after their address
	/// (BleAdvertiseHelper.SendAwake).
	/// </summary>
	public static class DeviceUpdate
	{
		public const byte KeepAwake = 0x01;
		public const byte AdvertiseNonConnectable = 0x02;
	}
}
