// ReSharper disable once CheckNamespace

namespace LantaTix.Configurations
{
	/// <summary>
	/// A timer step configuration can be one of several types depending on the device capabilities
	/// </summary>
	public enum TimerStepType
	{
		Undefined = 0,
		On = 1,
		IntervalOn = On,
		Off = 2,
		IntervalOff = Off,
		Pulse = 3,
		AstroOn = 4,
		AstroOff = 5
	}
}
