/*
 * Builds the action list for a finder button from a fixed template, filtered for a given device.
 * UpdateItems wraps ExecuteUpdateItemsAsync in a Command that takes a Device. The rebuild reads
 * the firmware version from the device's tag and data and keeps "action-configure" only when that
 * version supports button configuration. It keeps "action-delete" only when
 * DeviceButtonDeviceCount is zero, then replaces Items and raises ModelChanged so bound adapters
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Android.Content;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
	public class PlantFinderButtonViewModel : UIModelBase, IUIListItemViewModel
	{
        public PlantFinderButtonViewModel()
        {
            // Starts empty, so HasItems is false and a bound adapter shows no rows until the first
            // update.
            Items = new List<IUIListItem>();
            UpdateItems = new Command<Device>(ExecuteUpdateItemsAsync);
        }

        public IList<IUIListItem> Items { get; protected set; } 

        public Command<Device> UpdateItems {get;}

        public bool HasItems {
            get { return Items.Count > 0; }
        }

        /// <summary>
        /// Must be set before UpdateItems is executed, because the delete filter reads it.
        /// </summary>
        public int DeviceButtonDeviceCount { get; set; }

        /// <summary>
        /// The filter keeps the template's order; spacers are never removed, even when a
        /// neighbouring action is dropped.
        /// </summary>
        private static readonly IUIListItem[] items = new IUIListItem[]
        {
            new UIListItem
            { 
                Id = "action-rename",
                UITitle = "finder_button_overview_menu_rename_title",
                UIText = "finder_button_overview_menu_rename_subtitle",
                UIIcon = "ic_list_appearance",
                UIItemType = "L10N-ITEM",
                UIAction = "ic_chevron_right"
            },
            new UIListItem
            {
                Id = "action-configure",
                UITitle = "finder_button_overview_menu_configure_title",
                UIText = "finder_button_overview_menu_configure_subtitle",
                UIIcon = "ic_list_channel",
                UIItemType = "L10N-ITEM",
                UIAction = "ic_chevron_right"
            },
            new UIListItem
            {                   
                Id = "spacer1",
                UIItemType = "SPACER"
            },
            new UIListItem
            { 
                Id = "action-firmware-update",
                UITitle = "finder_button_overview_menu_firmware_update_title",
                UIText = "finder_button_overview_menu_firmware_update_subtitle",
                UIIcon = "ic_list_update",
                UIItemType = "L10N-ITEM-DELETE"
            },
            new UIListItem
            {                   
                Id = "spacer2",
                UIItemType = "SPACER"
            },                      
            new UIListItem
            { 
                Id = "action-delete",
                UITitle = "plant_finder_button_remove_title",
                UIIcon = "ic_list_delete",
                UIItemType = "L10N-ITEM-DELETE"
            }                     
        };
        protected async Task ExecuteUpdateItemsAsync(Device device)
        {
            // The version is derived from the device's tag and advertised data and is used only in
            // the configuration-support check below.
            var version = BleDeviceSupport.GetDeviceFirmwareVersion (device.Tag, device.Data);
            var includeConfigure = DeviceInfo.IsFinderButton (device.Tag, Device1YxxFeatures.ButtonsConfigurationSupport, version);
            var includeDelete = DeviceButtonDeviceCount == 0;

            // Example: with a device count of 2 and no configuration support, four entries remain:
            // rename, spacer1, firmware-update and spacer2. ToList builds a new list, so the
            // static template is never shared through Items.
            Items = (from x in items where (includeDelete || x.Id != "action-delete") where (includeConfigure || x.Id != "action-configure") select x).ToList ();

            OnModelChanged ();
            await Task.CompletedTask;
        }
    }
}
