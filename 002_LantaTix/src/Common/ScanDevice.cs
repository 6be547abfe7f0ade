/*
 * Wraps a Device found during scanning as a display item identified by its Address and sorted by
 * Rssi. A name ending in "*" marks the item locked; the flag is recomputed whenever Device
 * changes, and Update replaces all state except UIItemType from another ScanDevice.
 */
using System;

namespace LantaTix.Common {
    public class ScanDevice : IDisplayDevice {
        public ScanDevice(Device device, string description, int rssi, bool? isVisible = null, object platformData = null) {
            this.Device = device;
            this.Description = description;
            this.PlatformData = platformData;
            this.Rssi = rssi;
            // Null and true both give true; only an explicit false hides the item.
            this.IsVisible = isVisible != false;
            // Must follow the Device assignment, since Name reads Device.Name; a null device
            // therefore throws here.
            this.IsLocked = GetIsLockedFromName(Name);
        }

        public Device Device { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Gets platform specific data useful to the connection process.
        /// </summary>
        public object PlatformData { get; private set; }

        public int Rssi { get; private set; }

        public bool IsVisible { get; private set; }

        public bool IsLocked { get; private set; }

        public string Id { get { return this.Device.Address; } }

        public string Name { get { return this.Device.Name; } }

        public string Icon { get { return null; } }

        public string Info1 { get { return this.Device.Address; } }

        public string Info2 { get; set; }

        public bool ShowIcon { get { return false; } }

        public bool ShowRssi { get { return false; } }

        public bool ShowAction { get { return false; } }

        public int SortKey { get { return Rssi; } }

        public bool IsSpacer { get { return false; } }

        public string UIItemType { get; set; }

        public void Update(IDisplayDevice newData) {
            if(newData == null) {
                throw new ArgumentNullException("newData");
            }
            ScanDevice pd = newData as ScanDevice;
            if(pd == null) {
                throw new InvalidOperationException("can't update from different display device type");
            }
            this.Device = pd.Device;
            this.Description = pd.Description;
            this.PlatformData = pd.PlatformData;
            this.Rssi = pd.Rssi;
            this.Info2 = pd.Info2;
            this.IsVisible = pd.IsVisible;
            // Recomputed after Device is replaced so the lock follows the new name; UIItemType is
            // not copied.
            this.IsLocked = GetIsLockedFromName(Name);
        }

        public static bool GetIsLockedFromName(string name) {
            string normalizedName;
            return GetIsLockedFromName(name, out normalizedName);
        }

        /// <summary>
        /// The name is trimmed first, then one trailing "*" is removed: " Relay *" becomes "Relay "
        /// with true returned, while null gives "" and false.
        /// </summary>
        public static bool GetIsLockedFromName(string name, out string normalizedName) {
            if(name != null) {
                normalizedName = name.Trim();
                if(normalizedName.EndsWith("*", StringComparison.Ordinal)) {
                    normalizedName = normalizedName.Substring(0, normalizedName.Length - 1);
                    return true;
                }
            } else {
                normalizedName = "";
            }
            return false;
        }
    }
}
