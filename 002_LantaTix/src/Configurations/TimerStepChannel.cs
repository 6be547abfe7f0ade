// ReSharper disable once CheckNamespace

namespace LantaTix.Configurations
{
	public enum TimerStepChannel
	{
		ChA = 0,
		K1 = ChA,
		ChB = 1,
		K2 = ChB
	}
}
