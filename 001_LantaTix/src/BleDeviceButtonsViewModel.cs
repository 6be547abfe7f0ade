/*
 * Builds the display list of wireless buttons stored for one device, grouped under a header per
 * channel. ExecuteUpdateItems opens the database through the activity and reads the rows for
 * channel 1, and also for channel 2 unless the device tag marks it as single-channel. Each header
 * shows its action only while the stored count for that channel is below the supported count, and
 * a channel with no rows gets a shared placeholder instead. IsBusy blocks overlapping loads, and
 * OnModelChanged tells listeners once a load ends, whether it succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;

using LantaTix.Common;
using LantaTix.Configurations;
using System.Threading.Tasks;

namespace LantaTix
{
    public class BleDeviceButtonsViewModel : UIGenericViewModel
    {
        readonly Activity activity;

        public BleDeviceButtonsViewModel(Activity activity)
        {
            this.activity = activity;

            UpdateItems = new Command<LantaTix.Common.Device>(ExecuteUpdateItems);
        }

        public Command<LantaTix.Common.Device> UpdateItems { get; }

        async Task ExecuteUpdateItems(LantaTix.Common.Device device)
        {
            // A load that is already running makes this call return at once, without reloading and
            // without raising OnModelChanged.
            if (IsBusy)
                return;

            IsBusy = true;

            var deviceData = BleDeviceData.Create(device);

            try
            {
                // Tags in the 15xx family, and the tag "1321", get only the channel-1 section.
                var isChannel1Only = DeviceInfo.Is15xxFamilyTag(device.Tag) || device.Tag == "1321";
                var items = new List<IDisplayItem>();
                using (var db = Platform.GetDatabase(this.activity))
                {
                    var channel1Buttons = await db.ListDeviceButtonsByDevice(device.Handle, 1);
                    var channel1Buttons2 = await db.ListFinderButtonsByDevice(device.Handle, 1);
                    // Both device buttons and finder buttons count toward the limit; for example,
                    // 2 device buttons plus 1 finder button give 3, so with a supported count of 4
                    // the header shows its action, and at 4 it does not.
                    var channel1ButtonsCount = channel1Buttons.Count + channel1Buttons2.Count;
                    items.Add(CreateHeader(1, channel1ButtonsCount < deviceData.GetSupportedButtonsCount(1)));
                    if (channel1Buttons.Any())
                    {
                        // Only the device-button rows become list entries; finder buttons affect
                        // only the header count.
                        items.AddRange(channel1Buttons.Select(x => new PlantDeviceButton(x.Item1, x.Item2)));
                    }
                    else
                    {
                        // The placeholder is added when there are no device-button rows, even if
                        // finder buttons exist for the channel.
                        items.Add(emptyWirelessButtonsItem);
                    }

                    if (!isChannel1Only)
                    {
                        var channel2Buttons = await db.ListDeviceButtonsByDevice(device.Handle, 2);
                        var channel2Buttons2 = await db.ListFinderButtonsByDevice(device.Handle, 2);
                        var channel2ButtonsCount = channel2Buttons.Count + channel2Buttons2.Count;
                        items.Add(CreateHeader(2, channel2ButtonsCount < deviceData.GetSupportedButtonsCount(2)));
                        if (channel2Buttons.Any())
                        {
                            items.AddRange(channel2Buttons.Select(x => new PlantDeviceButton(x.Item1, x.Item2)));
                        }
                        else
                        {
                            items.Add(emptyWirelessButtonsItem);
                        }
                    }
                }

                // Items is replaced only when every query succeeds; on an exception the previous
                // list stays in place.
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

            // This runs after the finally block, so listeners are notified after a failed load as
            // well.
            OnModelChanged();
        }

        /// <summary>
        /// The channel number goes into both the Id and the Name; for example, channel 2 gives
        /// "header-channel2-wireless-buttons" and "device_associate_channel2_header".
        /// </summary>
        static IDisplayItem CreateHeader(int channel, bool showAction)
        {
            return new PlantItem()
            {
                Id = $"header-channel{channel}-wireless-buttons",
                Name = $"device_associate_channel{channel}_header",
                UIItemType = "L10N-HEADER",
                ShowAction = showAction,
            };
        }

        static readonly IDisplayItem emptyWirelessButtonsItem = new PlantItem()
        {
            Id = "empty-wireless-buttons-item",
            Name = "plantdetails_list_wireless_buttons_empty",
            UIItemType = "EMPTY",
        };

        public event EventHandler<ItemChangedEventArgs<IDisplayItem>> ItemChanged;

        protected void OnItemChanged(IDisplayItem item)
        {
            // The event carries the item together with its current position in Items.
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<IDisplayItem>(item, Items.IndexOf(item)));
        }
    }
}
