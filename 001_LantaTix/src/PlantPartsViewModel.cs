/*
 * Loads the parts of one plant from the database into a flat display list and keeps device rows
 * current as PlantDevice updates arrive. The filter flags given at construction decide which
 * sections ExecuteUpdateItems fetches and emits. Each emitted section is a header followed by its
 * rows or an empty placeholder, in the fixed order devices, finder buttons, wireless buttons,
 * virtual buttons. ExecuteUpdateFromDevice finds the matching row by address, saves missing data
 * or a changed firmware version, and refreshes the row at most once per 1.5 seconds per address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using Android.App;
using Android.Content;
using LantaTix.Common;
using System.Runtime.CompilerServices;
using LantaTix.Configurations;

namespace LantaTix
{
    public class PlantPartsViewModel
        : UIModelBase
    {
        readonly Activity activity;
        readonly PlantPartsViewModelFilter filter;

        /// <summary>
        /// Each section is tested with a bitwise AND against filter, so flags can be combined. A
        /// filter sharing no bit with any of the four tested flags produces an empty list.
        /// </summary>
        public PlantPartsViewModel(Activity activity, PlantPartsViewModelFilter filter = PlantPartsViewModelFilter.All)
        {
            this.activity = activity;
            this.filter = filter;

            Items = new List<IDisplayItem>();

            UpdateItems = new Command<string>(ExecuteUpdateItems);
            UpdateFromDevice = new Command<PlantDevice>(ExecuteUpdateFromDevice);
        }

        /// <summary>
        /// These counts scan Items by UIItemType, so headers and EMPTY placeholders are never
        /// counted and an empty section counts as zero. Each read walks the whole list.
        /// </summary>
        public int DevicesCount { get { return Items.Count(x => x.UIItemType == "DEVICE"); } }

        public int VirtualButtonsCount { get { return Items.Count(x => x.UIItemType == "VIRTUAL-BUTTON"); } }

        public int WirelessButtonsCount { get { return Items.Count(x => x.UIItemType == "DEVICE-BUTTON"); } }

        public int FinderButtonsCount { get { return Items.Count(x => x.UIItemType == "FINDER-BUTTON"); } }

        public List<IDisplayItem> Items { get; private set; }

        async Task ExecuteUpdateItems(string plantHandle)
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                var items = new List<IDisplayItem>();

                // Each list stays null when its flag is off. Each is read below only under the
                // same flag test that loaded it.
                List<Device> allDevices = null;
                List<VirtualButton> virtualButtons = null;
                List<DeviceButton> deviceButtons = null;

                // All queries finish inside this block, and the connection is disposed before any
                // rows are built.
                using (var db = Platform.GetDatabase(activity))
                {
                    // Finder buttons are taken from the device list, so a single device query
                    // serves both the Devices and FinderButtons sections.
                    if ((filter & PlantPartsViewModelFilter.Devices) != 0 ||
                        (filter & PlantPartsViewModelFilter.FinderButtons) != 0)
                    {
                        allDevices = await db.ListDevicesByPlant(plantHandle);
                    }

                    if ((filter & PlantPartsViewModelFilter.VirtualButtons) != 0)
                    {
                        virtualButtons = await db.ListVirtualButtonsByPlant(plantHandle);
                    }

                    if ((filter & PlantPartsViewModelFilter.DeviceButtons) != 0)
                    {
                        deviceButtons = await db.ListDeviceButtonsByPlant(plantHandle);
                    }
                }

                if ((filter & PlantPartsViewModelFilter.Devices) != 0)
                {
                    items.Add(headerDevices);

                    // A device row needs a non-null Configuration and must be neither a finder
                    // button nor a finder gateway. A finder gateway therefore appears in no
                    // section, because the finder section keeps only finder buttons.
                    var devices = allDevices.Where(x => !DeviceInfo.IsFinderButton(x.Tag) &&
                                                   !DeviceInfo.IsFinderGateway(x.Tag) && x.Configuration != null).ToArray();

                    if (devices.Length == 0)
                    {
                        items.Add(emptyDevicesItem);
                    }
                    else
                    {
                        items.AddRange(
                            devices.Select(x => new PlantDevice(x, null, false, false, "DEVICE")));
                    }
                }

                if ((filter & PlantPartsViewModelFilter.FinderButtons) != 0)
                {
                    items.Add(headerFinderButtons);

                    var finderButtons = allDevices.Where(x => DeviceInfo.IsFinderButton(x.Tag)).ToArray();

                    if (finderButtons.Length == 0)
                    {
                        items.Add(emptyFinderButtonsItem);
                    }
                    else
                    {
                        // The null is cast to Key to select the constructor overload, so finder
                        // buttons here carry no key.
                        items.AddRange(
                            finderButtons.Select(x => new PlantFinderButton(x, (Key)null, false)));
                    }
                }

                if ((filter & PlantPartsViewModelFilter.DeviceButtons) != 0)
                {
                    items.Add(headerWirelessButtons);

                    if (deviceButtons.Count == 0)
                    {
                        items.Add(emptyWirelessButtonsItem);
                    }
                    else
                    {
                        items.AddRange(
                            deviceButtons.Select(x => new PlantDeviceButton(x, null)));
                    }
                }

                if ((filter & PlantPartsViewModelFilter.VirtualButtons) != 0)
                {
                    items.Add(headerVirtualButtons);

                    if (virtualButtons.Count == 0)
                    {
                        items.Add(emptyVirtualButtonsItem);
                    }
                    else
                    {
                        items.AddRange(
                            virtualButtons.Select(x => new PlantVirtualButton(x)));
                    }
                }

                // On an exception Items keeps its previous list, the error goes to the console,
                // and OnModelChanged is still called.
                Items = items;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: exception while loading from store:\n{0}", ex);
            }
            finally
            {
                IsBusy = false;
            }

            OnModelChanged();
        }

        /// <summary>
        /// Merges a freshly built PlantDevice into the matching row already in Items, matching on
        /// Device.Address. Nothing happens when no row matches, for example before
        /// ExecuteUpdateItems has loaded the list.
        /// </summary>
        async Task ExecuteUpdateFromDevice(PlantDevice item)
        {
            // Tag 1YP2 is searched among FINDER-BUTTON rows and any other tag among DEVICE rows,
            // so a device whose section was filtered out is ignored.
            if (item.Device.Tag == "1YP2")
            {
                var finderButtons = Items.Where(x => x.UIItemType == "FINDER-BUTTON").ToList();

                var index = finderButtons.FindIndex(x => ((PlantFinderButton)x).Device.Address == item.Device.Address);

                if (index >= 0)
                {
                    var finder = finderButtons[index] as PlantFinderButton;

                    // Name and Data are copied and saved only while the stored row has no Data.
                    // Once Data is set, later updates do not overwrite either value here.
                    if (finder.Device.Data == null)
                    {
                        using (var db = Platform.GetDatabase(activity))
                        {
                            finder.Device.Name = item.Device.Name;
                            finder.Device.Data = item.Device.Data;

                            await db.UpdateDevice(finder.Device);
                        }
                    }

                    var now = DateTime.Now.Ticks;

                    // DateTime ticks are 100 ns, so 15000000 ticks is 1.5 seconds. The first
                    // update for an address always passes. An update 1.0 s after the last accepted
                    // one is dropped, while one at 2.0 s is applied and restarts the window. Only
                    // the row refresh and OnModelChanged are throttled; the database write above
                    // can happen on any call.
                    if (!lastUpdate.TryGetValue(item.Device.Address, out var last) || (now - last) > 15000000)
                    {
                        lastUpdate[item.Device.Address] = now;

                        (finderButtons[index] as PlantFinderButton).UpdateFromPlantDevice(item);

                        OnModelChanged();
                    }
                }
            }
            else
            {
                var finderButtons = Items.Where(x => x.UIItemType == "DEVICE").ToList();

                var index = finderButtons.FindIndex(x => ((PlantDevice)x).Device.Address == item.Device.Address);

                if (index >= 0)
                {
                    var oldDevice = finderButtons[index] as PlantDevice;

                    if (oldDevice.Device.Data == null)
                    {
                        using (var db = Platform.GetDatabase(activity))
                        {
                            oldDevice.Device.Name = item.Device.Name;
                            oldDevice.Device.Data = item.Device.Data;

                            await db.UpdateDevice(oldDevice.Device);
                        }
                    }

                    // Firmware changes are saved and the plant marked for sync without throttling.
                    // The row's own value is set first, so the next update with the same version
                    // skips this step.
                    if (oldDevice.Device.FirmwareVersion != item.Device.FirmwareVersion)
                    {
                        using (var db = Platform.GetDatabase(activity))
                        {
                            oldDevice.Device.FirmwareVersion = item.Device.FirmwareVersion;

                            await db.UpdateDevice(oldDevice.Device);
                            await db.MarkPlantForSync(oldDevice.Device.PlantHandle);
                        }
                    }

                    var now = DateTime.Now.Ticks;

                    if (!lastUpdate.TryGetValue(item.Device.Address, out var last) || (now - last) > 15000000)
                    {
                        lastUpdate[item.Device.Address] = now;

                        (finderButtons[index] as PlantDevice).Update(item);

                        OnModelChanged();
                    }
                }
            }
        }

        public event EventHandler<ItemChangedEventArgs<IDisplayItem>> ItemChanged;

        protected void OnItemChanged(IDisplayItem item)
        {
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<IDisplayItem>(item, Items.IndexOf(item)));
        }

        public Command<string> UpdateItems { get; }
        public Command<PlantDevice> UpdateFromDevice { get; }

        /// <summary>
        /// Holds the last accepted update time in ticks, keyed by device address and shared by the
        /// finder and device paths. Entries are never removed.
        /// </summary>
        private readonly Dictionary<string, long> lastUpdate = new Dictionary<string, long>();

        /// <summary>
        /// Headers and placeholders are static, so the same instances appear in every list this
        /// class builds.
        /// </summary>
        private static readonly IDisplayItem headerDevices = new PlantItem { Id = "header-yesly-devices", Name = "plantdetails_list_devices", UIItemType = "L10N-HEADER" };

        private static readonly IDisplayItem headerVirtualButtons = new PlantItem { Id = "header-virtual-buttons", Name = "plantdetails_list_virtual_buttons", UIItemType = "L10N-HEADER" };

        private static readonly IDisplayItem headerWirelessButtons = new PlantItem { Id = "header-wireless-buttons", Name = "plantdetails_list_wireless_buttons", UIItemType = "L10N-HEADER" };

        private static readonly IDisplayItem headerFinderButtons = new PlantItem { Id = "header-finder-buttons", Name = "plantdetails_list_finder_buttons", UIItemType = "L10N-HEADER" };

        private static readonly IDisplayItem emptyDevicesItem = new PlantItem { Id = "empty-devices-item", Name = "plantdetails_list_devices_empty", UIItemType = "EMPTY" };

        private static readonly IDisplayItem emptyVirtualButtonsItem = new PlantItem { Id = "empty-virtual-buttons-item", Name = "plantdetails_list_virtual_buttons_empty", UIItemType = "EMPTY" };

        private static readonly IDisplayItem emptyWirelessButtonsItem = new PlantItem { Id = "empty-wireless-buttons-item", Name = "plantdetails_list_wireless_buttons_empty", UIItemType = "EMPTY" };

        private static readonly IDisplayItem emptyFinderButtonsItem = new PlantItem { Id = "empty-finder-buttons-item", Name = "plantdetails_list_finder_buttons_empty", UIItemType = "EMPTY" };
    }
}
