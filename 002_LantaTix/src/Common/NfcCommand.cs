// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The command type enum attributes to attached FINDER device.
	/// </summary>
	public enum NfcCommand : byte
	{
		None = 0,
		Read = None,
		// ReSharper disable once InconsistentNaming
		UpdateParameters = 128,
		UpdateAstro = 128,
		Sync = UpdateAstro,
		UpdateCalendar = 129,
		DateAndTime = UpdateCalendar,
		RecWeatherForecast = UpdateCalendar,
		UpdateProgDaily = 130,
		ProgramA = UpdateProgDaily,
		UpdateProgWeekly = 131,
		ProgramB = UpdateProgWeekly,
		UpdateProgram = 132,
		SetDeviceSetup = UpdateProgram
	}
}
