// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The shown implementation, PlantFinderButton, accepts only a PlantDevice in
	/// UpdateFromPlantDevice and throws for any other type.
	/// </summary>
	public interface IDisplayDeviceButton : IDisplayItem
	{
		// The device button identifier.
		int Id { get; }

		// The button model - Device, Key or VirtualButton.
		object Button { get; }

		// The button number - 1 to Device.DeviceCount. Can be missing.
		int? ButtonNumber { get; }

		// The device channel count. Can be missing.
		int? DeviceCount { get; }

		// Additional information - device description, device address, etc.
		string Info2 { get; }

		// Is the device visible? If not it will be excluded from the list provider results.
		bool IsVisible { get; }

		// Allow the device to be renamed.
		bool ShowRename { get; }

		// Update the display properties from the device model.
		void UpdateFromPlantDevice(IDisplayDevice newData);
	}
}
