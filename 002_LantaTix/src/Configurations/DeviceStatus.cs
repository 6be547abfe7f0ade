// ReSharper disable once CheckNamespace

namespace LantaTix.Configurations
{
	public enum DeviceStatus
	{
		Unknown = 0,
		Unavailable = 1,
		Off = 2,
		On = 3,
		Magnet = On,
		AlarmButtonPressed = 4,
		Double = 5,
		Active = 6
	}
}
