// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// String tags for IDisplayItem.UIItemType, which tell list consumers what kind of row each
	/// item is. PlantFinderButton always returns FinderButton, while the other item classes leave
	/// the tag settable.
	/// </summary>
	public static class UIListItemType
	{
		public const string LocalizableHeader = "L10N-HEADER";
		public const string LocalizableItem = "L10N-ITEM";
		public const string LocalizableItemDelete = "L10N-ITEM-DELETE";
		public const string Spacer = "SPACER";
		public const string Version = "VERSION";
		public const string Logout = "LOGOUT";
		public const string Empty = "EMPTY";
		public const string Plant = "PLANT";
		public const string PlantShared = "PLANT-SHARED";
		public const string Device = "DEVICE";
		public const string DeviceButton = "DEVICE-BUTTON";
		public const string VirtualButton = "VIRTUAL-BUTTON";
		public const string FinderButton = "FINDER-BUTTON";
		public const string Scenario = "SCENARIO";
		public const string ScenarioUnconfigured = "SCENARIO-UNCONFIGURED";
		public const string Room = "ROOM";
		public const string RoomUnassignedDevices = "ROOM-UNASSIGNED-DEVICES";
		public const string Remote = "REMOTE";

		/// <summary>
		/// Tags for gateway and voice-assistant rows and gateway device headers. The header fields
		/// say Assigned and Unassigned, but their strings say MATCHED and UNMATCHED, so anything
		/// matching these tags must use the string values.
		/// </summary>
		public const string Gateway = "GATEWAY";
		public const string GoogleHome = "GOOGLE-HOME";
		public const string AmazonAlexa = "AMAZON-ALEXA";
		public const string GatewayAssignedDevicesHeader = "GATEWAY-MATCHED-DEVICES";
		public const string GatewayUnassignedDevicesHeader = "GATEWAY-UNMATCHED-DEVICES";
		public const string OtherGatewayDevicesHeader = "OTHER-GATEWAY-DEVICES";
	}
}
