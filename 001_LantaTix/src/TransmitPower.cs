namespace LantaTix
{
	/// <summary>
	/// The awake advert's byte that asks every device in range to advertise at low power, so a
	/// scan lists the ones close to the phone (BleAdvertiseHelper.SendAwake).
	/// </summary>
	public static class TransmitPower
	{
		public const byte Low = 0x03;
	}
}
