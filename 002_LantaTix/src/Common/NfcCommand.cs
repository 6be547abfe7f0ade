// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The command type enum attributes to attached FINDER device.
	/// </summary>
	public enum NfcCommand : byte
	{
		None = 0,
		// ReSharper disable once InconsistentNaming
		UpdateParameters = 128,
		/// <summary>
		/// Shares 128 with UpdateParameters, so ToString and Enum.Parse cannot tell the two apart.
		/// </summary>
		UpdateAstro = 128,
		UpdateCalendar = 129,
		UpdateProgDaily = 130,
		UpdateProgWeekly = 131,
		UpdateProgram = 132
	}
}
