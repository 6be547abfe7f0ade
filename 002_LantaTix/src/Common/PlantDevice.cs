/*
 * Wraps a saved Device as a display item identified by its Handle, with fixed values for icon,
 * RSSI, action, lock and sort order. Update refreshes only the description, Info2 and visibility
 * from another PlantDevice, so the wrapped Device and item type stay as constructed.
 */
using System;

namespace LantaTix.Common {
    public class PlantDevice : IDisplayDevice {
        /// <summary>
        /// A null device throws here, which lets Id, Name and Info1 read Device without checks.
        /// </summary>
        public PlantDevice(Device device, string description, bool isVisible = false, bool isSpacer = false, string itemType = "DEVICE") {
            if(device == null) {
                throw new ArgumentNullException("device");
            }
            this.Device = device;
            this.Description = description;
            this.IsVisible = isVisible;
            this.IsSpacer = isSpacer;
            this.UIItemType = itemType;
        }

        public Device Device { get; private set; }

        public string Description { get; private set; }

        public bool IsVisible { get; private set; }

        public bool IsLocked { get { return false; } }

        public bool IsSpacer { get; set; }

        /// <summary>
        /// Unlike ScanDevice, which uses the address, this item's identity is the device Handle.
        /// </summary>
        public string Id { get { return this.Device.Handle; } }

        public string Name { get { return this.Device.Name; } }

        public string Icon { get { return null; } }

        public string Info1 { get { return this.Device.Address; } }

        public string Info2 { get; set; }

        public bool ShowIcon { get { return false; } }

        public bool ShowRssi { get { return false; } }

        public bool ShowAction { get { return false; } }

        public int SortKey { get { return 0; } }

        public string UIItemType { get; private set; }

        public void Update(IDisplayDevice newData) {
            if(newData == null) {
                throw new ArgumentNullException("newData");
            }
            // Passing any other IDisplayDevice, ScanDevice included, throws instead of copying.
            PlantDevice pd = newData as PlantDevice;
            if(pd == null) {
                throw new InvalidOperationException("can't update from different display device type");
            }
            this.Description = pd.Description;
            this.Info2 = pd.Info2;
            this.IsVisible = pd.IsVisible;
        }
    }
}
