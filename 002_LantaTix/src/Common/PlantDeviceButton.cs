using System;

namespace LantaTix.Common {
    /// <summary>
    /// Key is optional, and without it ButtonNumber is null.
    /// </summary>
    public class PlantDeviceButton : IDisplayDeviceButton {
        public PlantDeviceButton(DeviceButton deviceButton, Key key) {
            if(deviceButton == null) {
                throw new ArgumentNullException("deviceButton");
            }
            this.DeviceButton = deviceButton;
            this.Key = key;
        }

        /// <summary>
        /// Gets the DeviceButton on which this object is based to display infos.
        /// </summary>
        public DeviceButton DeviceButton { get; private set; }

        /// <summary>
        /// Gets an optional Key on which this object is based to display infos.
        /// </summary>
        public Key Key { get; private set; }

        public object Button { get { return DeviceButton; } }

        /// <summary>
        /// The local database Id, not the Handle.
        /// </summary>
        public int Id { get { return DeviceButton.Id; } }

        public string Name { get { return DeviceButton.Name; } }

        public int? ButtonNumber { get { return Key == null ? null : (int?)Key.Button; } }

        public int? DeviceCount { get { return DeviceButton.DeviceCount; } }

        public string Icon { get { return null; } }

        public string Info1 { get { return null; } }

        public bool ShowIcon { get { return false; } }

        /// <summary>
        /// An action is offered when a key exists, or when DeviceCount is 0.
        /// </summary>
        public bool ShowAction { get { return Key != null || DeviceButton.DeviceCount == 0; } }

        public bool ShowRename { get { return true; } }

        public string UIItemType { get { return "DEVICE-BUTTON"; } }

        public string Info2 { get { return null; } }

        public bool IsVisible { get { return false; } }

        public void UpdateFromPlantDevice(IDisplayDevice newData) {
            // Wireless buttons cannot be refreshed from device data.
            throw new NotSupportedException();
        }
    }
}
