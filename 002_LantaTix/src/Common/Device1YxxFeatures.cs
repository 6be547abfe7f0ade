// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The FINDER Device 1YXX compatible versions.
	/// </summary>
	public enum Device1YxxFeatures
	{
		None = 0,
		/// <summary>
		/// Values are single bits, so features can be OR-combined into one value.
		/// </summary>
		ButtonsConfigurationSupport = 1 << 0,
	}
}
