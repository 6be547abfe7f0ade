/*
 * Builds the device catalogue shown by DevicesActivity as four sections, each made of a fixed
 * header followed by one row per device. ExecuteUpdateItems reads the device groups through a
 * short-lived Platform and picks each section's group by comparing its Series with a string from
 * the Android resources. Each device is wrapped in a PlantDeviceInfoItem that keeps the DeviceInfo
 * for click routing. The work is synchronous and returns a completed task; IsBusy blocks re-entry,
 * and OnModelChanged fires after the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;

using LantaTix.Common;
using System.Threading.Tasks;

namespace LantaTix
{
    public class DevicesViewModel : UIGenericViewModel
    {
        /// <summary>
        /// The header rows are static instances shared by every load; the 84 and 12 series headers
        /// use the same icon.
        /// </summary>
        private static readonly IDisplayItem headerYesly = new PlantItem()
        {
            Id = "header-yesly",
            Name = "device_yesly_name",
            Icon = "ic_list_yesly",
            UIItemType = "L10N-HEADER",
        };

        private static readonly IDisplayItem header18Series = new PlantItem()
        {
            Id = "header-18-series",
            Name = "device_serie_18",
            Icon = "ic_list_header_bluetooth",
            UIItemType = "L10N-HEADER",
        };

        private static readonly IDisplayItem header84Series = new PlantItem()
        {
            Id = "header-84-series",
            Name = "device_serie_84",
            Icon = "ic_list_header_nfc",
            UIItemType = "L10N-HEADER",
        };

        private static readonly IDisplayItem header12Series = new PlantItem()
        {
            Id = "header-12-series",
            Name = "device_serie_12",
            Icon = "ic_list_header_nfc",
            UIItemType = "L10N-HEADER",
        };

        readonly Activity activity;

        public DevicesViewModel(Activity activity)
        {
            this.activity = activity;

            UpdateItems = new Command(ExecuteUpdateItems);
        }

        public Command UpdateItems { get; }

        /// <summary>
        /// Nothing here is awaited, so all of the loading runs on the caller's thread before the
        /// completed task is returned.
        /// </summary>
        Task ExecuteUpdateItems()
        {
            if (IsBusy)
                return Task.CompletedTask;

            IsBusy = true;

            try
            {
                List<DeviceGroupInfo> deviceGroups;
                // ToList forces the enumeration before the Platform is disposed at the end of the
                // using block.
                using (var platform = new Platform(this.activity))
                {
                    deviceGroups = LanviVex.GetDeviceGroups(platform).ToList();
                }

                var items = new List<IDisplayItem>();

                items.Add(headerYesly);
                // If no group matches, SingleOrDefault returns null and reading Devices throws,
                // and if two groups share a series name, SingleOrDefault itself throws; either
                // exception is caught below, and Items keeps its previous value.
                var listYesly = deviceGroups.SingleOrDefault(x => x.Series == this.activity.GetString(Resource.String.device_series__yesly))
                    .Devices.Select(x => new PlantDeviceInfoItem() { Name = x.Name, Info1 = x.Description, DeviceInfo = x });
                items.AddRange(listYesly);

                items.Add(header18Series);
                var list18 = deviceGroups.SingleOrDefault(x => x.Series == this.activity.GetString(Resource.String.device_series__1800))
                    .Devices.Select(x => new PlantDeviceInfoItem() { Name = x.Name, Info1 = x.Description, DeviceInfo = x });
                items.AddRange(list18);

                items.Add(header84Series);
                var list84 = deviceGroups.SingleOrDefault(x => x.Series == this.activity.GetString(Resource.String.device_series__8400))
                    .Devices.Select(x => new PlantDeviceInfoItem() { Name = x.Name, Info1 = x.Description, DeviceInfo = x });
                items.AddRange(list84);

                items.Add(header12Series);
                var list12 = deviceGroups.SingleOrDefault(x => x.Series == this.activity.GetString(Resource.String.device_series__series12x))
                    .Devices.Select(x => new PlantDeviceInfoItem() { Name = x.Name, Info1 = x.Description, DeviceInfo = x });
                items.AddRange(list12);

                // Items is assigned only after all four sections have been built.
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

            // Listeners are notified after both successful and failed loads, but not when the call
            // returned early because a load was already running.
            OnModelChanged();

            return Task.CompletedTask;
        }

        public event EventHandler<ItemChangedEventArgs<IDisplayItem>> ItemChanged;

        protected void OnItemChanged(IDisplayItem item)
        {
            // The index sent with the event is the item's current position in Items.
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<IDisplayItem>(item, Items.IndexOf(item)));
        }
    }
}
