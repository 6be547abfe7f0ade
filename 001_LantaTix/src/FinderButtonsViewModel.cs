/*
 * Builds the list of finder buttons assigned to one device, grouped by channel, for display.
 * ExecuteUpdateItems runs through the UpdateItems command and always reads channel 1 from the
 * database, plus channel 2 unless the device has only one channel. For each channel it adds a
 * header, then that channel's buttons or a shared empty placeholder. IsBusy keeps a second run
 * from starting while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    public class FinderButtonsViewModel
        : UIGenericViewModel
    {
        readonly Activity activity;

        public FinderButtonsViewModel(Activity activity)
        {
            this.activity = activity;

            UpdateItems = new Command<Device>(ExecuteUpdateItems);
        }

        public Command<Device> UpdateItems { get; }

        async Task ExecuteUpdateItems(Device device)
        {
            if (IsBusy)
                return;

            IsBusy = true;

            var deviceData = BleDeviceData.Create(device);

            try
            {
                // Devices of the 15xx family and tag 1321 get channel 1 only; every other device
                // also lists channel 2.
                var isChannel1Only = DeviceInfo.Is15xxFamilyTag(device.Tag) || device.Tag == "1321";
                var items = new List<IDisplayItem>();

                using (var db = Platform.GetDatabase(activity))
                {
                    var buttons1 = await db.ListFinderButtonsByDevice(device.Handle, 1);
                    // Wireless device buttons on the channel count against the same capacity as
                    // finder buttons.
                    var buttonsAssigned = (buttons1.Count + (await db.ListDeviceButtonsByDevice(device.Handle, 1)).Count);

                    // The header offers its action only while capacity remains. With 4 supported
                    // buttons and 3 assigned the action is shown; with 4 assigned it is hidden.
                    items.Add(CreateHeader(1, buttonsAssigned < deviceData.GetSupportedButtonsCount(1)));

                    if (buttons1.Any())
                    {
                        items.AddRange(
                            buttons1.Select(x => new PlantFinderButton(x.Item1, x.Item2)));
                    }
                    else
                    {
                        // The same static placeholder instance is used for either channel, so an
                        // empty channel 1 and an empty channel 2 add one object twice.
                        items.Add(emptyFinderButtonsItem);
                    }

                    if (!isChannel1Only)
                    {
                        var buttons2 = await db.ListFinderButtonsByDevice(device.Handle, 2);
                        buttonsAssigned = buttons2.Count + (await db.ListDeviceButtonsByDevice(device.Handle, 2)).Count;

                        items.Add(CreateHeader(2, buttonsAssigned < deviceData.GetSupportedButtonsCount(2)));

                        if (buttons2.Any())
                        {
                            items.AddRange(
                            buttons2.Select(x => new PlantFinderButton(x.Item1, x.Item2)));
                        }
                        else
                        {
                            items.Add(emptyFinderButtonsItem);
                        }
                    }
                }

                // Items is replaced only when the load succeeds. After an exception it keeps the
                // previous list, the error is written to the console, and OnModelChanged still
                // runs.
                Items = items;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("ERROR: exception while loading from store:\n{0}", ex);
            }
            finally
            {
                IsBusy = false;
            }

            OnModelChanged();
        }

        private static IDisplayItem CreateHeader(int channel, bool showAction)
        {
            return new PlantItem { Id = $"header-channel{channel}-finder-buttons", Name = $"device_associate_channel{channel}_header", UIItemType = "L10N-HEADER", ShowAction = showAction };
        }

        public event EventHandler<ItemChangedEventArgs<IDisplayItem>> ItemChanged;

        protected void OnItemChanged(IDisplayItem item)
        {
            // The index is looked up in the current Items, so an item no longer in the list is
            // reported with index -1.
            ItemChanged?.Invoke(this, new ItemChangedEventArgs<IDisplayItem>(item, Items.IndexOf(item)));
        }


        private static readonly IDisplayItem emptyFinderButtonsItem = new PlantItem { Id = "empty-finder-buttons-item", Name = "plantdetails_list_finder_buttons_empty", UIItemType = "EMPTY" };
    }
}
