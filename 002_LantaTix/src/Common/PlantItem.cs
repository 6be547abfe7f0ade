/*
 * A plain settable list row for a plant; unlike PlantDeviceInfoItem, it carries no extra model
 * object.
 */
namespace LantaTix.Common
{
	public class PlantItem : IDisplayItem
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Icon { get; set; }
		public string Info1 { get; set; }
		public string UIItemType { get; set; }
		public bool ShowIcon { get; set; }
		public bool ShowAction { get; set; }
	}
}
