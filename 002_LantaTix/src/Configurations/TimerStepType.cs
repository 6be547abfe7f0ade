// ReSharper disable once CheckNamespace

namespace LantaTix.Configurations
{
	/// <summary>
	/// A timer step configuration can be one of several types depending on the device capabilities
	/// </summary>
	public enum TimerStepType
	{
		/// <summary>
		/// Zero is Undefined, so a default-initialized step has no action.
		/// </summary>
		Undefined = 0,
		On = 1,
		Off = 2,
		Pulse = 3,
		AstroOn = 4,
		AstroOff = 5
	}
}
