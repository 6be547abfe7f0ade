// ReSharper disable once CheckNamespace

namespace LantaTix.Configurations
{
	public enum TimerStepChannel
	{
		/// <summary>
		/// Zero-based: ChA is index 0 and ChB is index 1.
		/// </summary>
		ChA = 0,
		ChB = 1
	}
}
