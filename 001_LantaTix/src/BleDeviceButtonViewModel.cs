/*
 * Supplies the fixed menu for a wireless button: a rename row, a spacer and an unassociate row.
 * ExecuteUpdateItemsAsync assigns that static array to Items and then calls OnModelChanged.
 */
using System.Threading.Tasks;
using LantaTix.Common;
using LantaTix.Configurations;

namespace LantaTix
{
    public class BleDeviceButtonViewModel : UIListItemViewModel
    {
        /// <summary>
        /// The array is static and shared by every instance, so each view model's Items refers to
        /// the same three rows. The delete-styled unassociate row has no UIAction value, unlike the
        /// rename row.
        /// </summary>
        private static readonly UIListItem<MenuItemData>[] items = new UIListItem<MenuItemData>[]
        {
                            new UIListItem<MenuItemData> {
                                Id = "action-rename",
                                UITitle = "wireless_button_overview_menu_rename_title",
                                UIText = "wireless_button_overview_menu_rename_subtitle",
                                UIIcon = "ic_list_appearance",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "spacer1",
                                UIItemType = "SPACER"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-delete",
                                UITitle = "wireless_button_unassociate_title",
                                UIIcon = "ic_list_delete",
                                UIItemType = "L10N-ITEM-DELETE"
                            }
        };

        protected override async Task ExecuteUpdateItemsAsync()
        {
            Items = items;

            OnModelChanged();

            // Nothing real is awaited, so the method completes synchronously and returns an
            // already finished task.
            await Task.CompletedTask;
        }
    }
}
