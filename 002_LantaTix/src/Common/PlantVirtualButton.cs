/*
 * Adapts a VirtualButton to the IDisplayDeviceButton display contract: id, name and device count
 * come from the wrapped button, and the other members return fixed values. Rename is always
 * offered, the action only while the device count is 0, and the item reports itself as not
 * visible.
 */
using System;

namespace LantaTix.Common
{
	public class PlantVirtualButton : IDisplayDeviceButton
	{
		#region Constructors
		
		public PlantVirtualButton(VirtualButton virtualButton)
		{
			if (virtualButton == null) throw new ArgumentNullException(nameof(virtualButton));

			this.VirtualButton = virtualButton;
		}
		
		#endregion
		
		#region Properties
		
		public VirtualButton VirtualButton { get; private set; }
		
		#endregion
		
		#region Implementation of IDisplayDeviceButton
		
		public object Button => this.VirtualButton;
		
		public int Id => this.VirtualButton.Id;
		
		public string Name => this.VirtualButton.Name;
		
		public int? ButtonNumber => null;
		
		public int? DeviceCount => this.VirtualButton.DeviceCount;
		
		public string Icon => null;
		
		public string Info1 => null;
		
		public bool ShowIcon => false;
		
		public bool ShowAction => (this.VirtualButton.DeviceCount == 0);
		
		public bool ShowRename => true;
		
		#endregion
		
		#region Implementation of IDisplayItem
		
		public string UIItemType => "VIRTUAL-BUTTON";
		
		public string Info2 => null;

		public bool IsVisible => false;

		/// <summary>
		/// A virtual button is not refreshed from device data, so this throws
		/// NotSupportedException.
		/// </summary>
		public void UpdateFromPlantDevice(IDisplayDevice newData)
		{
			throw new NotSupportedException();
		}
		
		#endregion
	}
}
