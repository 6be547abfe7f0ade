using System;

// ReSharper disable once CheckNamespace

namespace LantaTix.Configurations
{
	/// <summary>
	/// Each day of the week can be enabled/disabled for a scenario.
	/// </summary>
	[Flags]
	public enum TimerStepDays
	{
		None = 0,
		/// <summary>
		/// Bit 0 is Saturday. Don't shift by DayOfWeek, where Sunday is 0. All seven days together
		/// is 127.
		/// </summary>
		Saturday = 1 << 0,    // 0b0000000000000001,
		Sunday = 1 << 1,      // 0b0000000000000010,
		Monday = 1 << 2,      // 0b0000000000000100,
		Tuesday = 1 << 3,     // 0b0000000000001000,
		Wednesday = 1 << 4,   // 0b0000000000010000,
		Thursday = 1 << 5,    // 0b0000000000100000,
		Friday = 1 << 6       // 0b0000000001000000
	}
}
