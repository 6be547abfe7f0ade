// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The minimal set of properties a list row needs; PlantItem, PlantDeviceInfoItem and
	/// PlantFinderButton implement it.
	/// </summary>
	public interface IDisplayItem
	{
		string Name { get; }
		string Icon { get; }
		string Info1 { get; }
		string UIItemType { get; }
		bool ShowIcon { get; }
		bool ShowAction { get; }
	}
}
