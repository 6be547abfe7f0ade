/*
 * Wraps a Device and an optional Key as a button row in a list. Most display values are read live
 * from the Device, so they follow later changes to it. Info2 and IsVisible are stored instead, and
 * they change only through UpdateFromPlantDevice, which accepts PlantDevice data only.
 */
using System;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	public class PlantFinderButton : IDisplayDeviceButton
	{
		public PlantFinderButton(Device device, Key key, bool isVisible = false)
		{
			if (device == null)
			{
				throw new ArgumentNullException(nameof(device));
			}
			Device = device;
			Key = key;
			IsVisible = isVisible;
		}

		public Device Device { get; private set; }
		public Key Key { get; private set; }

		public object Button => Device;
		public int Id => Device.Id;
		public string Name => Device.Name;
		/// <summary>
		/// This is null when no Key was passed to the constructor, since the key is optional.
		/// </summary>
		public int? ButtonNumber => Key?.Button;
		public int? DeviceCount => Device.DeviceCount;
		public string Icon => null;
		public string Info1 => Device.Address;
		public string Info2 { get; private set; }
		public bool ShowIcon => false;
		public bool ShowAction => false;
		public bool ShowRename => true;
		public string UIItemType => UIListItemType.FinderButton;
		public bool IsVisible { get; private set; }

		public void UpdateFromPlantDevice(IDisplayDevice newData)
		{
			if (newData == null)
			{
				throw new ArgumentNullException(nameof(newData));
			}

			// Any other IDisplayDevice implementation is rejected, not ignored.
			var update = newData as PlantDevice;
			if (update == null)
			{
				throw new InvalidOperationException("can't update from different display device type");
			}

			// Info2 stays null until the first update.
			Info2 = update.Info2;
			IsVisible = update.IsVisible;
		}
	}
}
