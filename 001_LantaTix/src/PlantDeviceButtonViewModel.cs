/*
 * Supplies the menu for a plant's device button: rename, a spacer and delete. The delete entry is
 * left out whenever DeviceButtonDeviceCount is non-zero, so the count must be set before
 * UpdateItems runs.
 */
using System.Linq;
using System.Threading.Tasks;

namespace LantaTix
{
    public class PlantDeviceButtonViewModel : UIListItemViewModel
    {
        static readonly IUIListItem[] items = new IUIListItem[]
        {
            new UIListItem()
            {
                Id = "action-rename",
                UITitle = "wireless_button_overview_menu_rename_title",
                UIText = "wireless_button_overview_menu_rename_subtitle",
                UIIcon = "ic_list_appearance",
                UIItemType = "L10N-ITEM",
                UIAction = "ic_chevron_right"
            },
            new UIListItem()
            {
                Id = "spacer1",
                UIItemType = "SPACER"
            },
            new UIListItem()
            {
                Id = "action-delete",
                UITitle = "plant_device_button_remove_title",
                UIIcon = "ic_list_delete",
                UIItemType = "L10N-ITEM-DELETE"
            }
		};

        /// <summary>
        /// Count of devices still paired to this button; the caller sets it from an intent extra,
        /// and it defaults to 0.
        /// </summary>
        public int DeviceButtonDeviceCount
        {
            get;
            set;
        }

        protected override Task ExecuteUpdateItemsAsync()
        {
            // For example, a count of 2 yields only rename and the spacer, while 0 yields all
            // three entries.
            if (DeviceButtonDeviceCount != 0)
            {
                // remove delete menu entry if there is still a 1YP2/1Yx2 paired
                Items = items.Where(x => x.Id != "action-delete").ToList();
            }
            else
            {
                Items = items;
            }

            // Raised in both branches so the adapter redraws with the chosen list.
            OnModelChanged();

            return Task.CompletedTask;
        }
    }
}
