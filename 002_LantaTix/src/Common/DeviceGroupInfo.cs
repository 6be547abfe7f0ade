using System.Collections.Generic;

namespace LantaTix.Common {
    /// <summary>
    /// Groups DeviceInfo entries that share one Series and Hardware pair. Devices stays null until
    /// assigned.
    /// </summary>
    public class DeviceGroupInfo {
        /// <summary>
        /// Gets or sets the device series.
        /// </summary>
        public string Series { get; set; }

        /// <summary>
        /// Gets or sets the device hardware.
        /// </summary>
        public string Hardware { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether hardware is available.
        /// </summary>
        public bool IsHardwareAvailable { get; set; }

        /// <summary>
        /// Gets or sets the list of devices for the given series and hardware.
        /// </summary>
        public IList<DeviceInfo> Devices { get; set; }

        public int ResourceId { get; set; }
    }
}
