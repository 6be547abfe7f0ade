// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// Display view of a plant device. Update refreshes this instance from a newer one rather than
	/// replacing it.
	/// </summary>
	public interface IDisplayDevice : IDisplayItem
	{
		// The device identifier.
		string Id { get; }

		// The device model.
		Device Device { get; }

		// Device is visible in the application.
		bool IsVisible { get; }

		// Device is read-only.
		bool IsLocked { get; }

		// Device is just a spacer in the UI.
		bool IsSpacer { get; }

		// Device description - short "3 Ch LCD".
		string Description { get; }

		// Device info for address/number/group: "ID: 112" or "Addr: 234" or "#TE001" or "G: 3"
		string Info2 { get; }

		// Show the RSSI bars when signal is available.
		bool ShowRssi { get; }

		// The key to be used when sorting a list of devices.
		int SortKey { get; }

		// Update display from live device model.
		void Update(IDisplayDevice newData);
	}
}
