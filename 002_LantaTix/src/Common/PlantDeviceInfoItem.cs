// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// A settable list row that carries a DeviceInfo alongside the IDisplayItem fields; Id is extra
	/// and is not part of that interface.
	/// </summary>
	public class PlantDeviceInfoItem : IDisplayItem
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Icon { get; set; }
		public string Info1 { get; set; }
		public string UIItemType { get; set; }
		public bool ShowIcon { get; set; }
		public bool ShowAction { get; set; }
		public DeviceInfo DeviceInfo { get; set; }
	}
}
