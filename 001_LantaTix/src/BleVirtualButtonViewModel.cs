/*
 * Publishes a fixed action menu for a virtual button. ExecuteUpdateItemsAsync assigns the static
 * items array to Items unchanged and raises OnModelChanged, so a bound adapter redraws. Nothing is
 * filtered, and every call and every instance get the same array.
 */
using System;
using System.Threading.Tasks;

namespace LantaTix
{
    public class BleVirtualButtonViewModel : UIListItemViewModel
    {
        protected override async Task ExecuteUpdateItemsAsync()
        {
            // Assigns the shared static array itself, not a copy, so all instances of this view
            // model expose the same entries.
            Items = items;
            OnModelChanged ();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Five entries in display order: edit, spacer, test, spacer, delete. Both spacers use Id
        /// "spacer1", so Id alone does not pick out a single row.
        /// </summary>
        private static readonly UIListItem<MenuItemData>[] items = new UIListItem<MenuItemData>[]
        {
            new UIListItem<MenuItemData>
            { 
                // The Id is the value that the activities' menu handlers switch on to decide what
                // a tap does.
                Id = "action-edit",
                UITitle = "virtual_button_overview_menu_edit_title",
                UIText = "virtual_button_overview_menu_edit_subtitle",
                UIIcon = "ic_list_edit",
                UIItemType = "L10N-ITEM",
                UIAction = "ic_chevron_right"
            },
            new UIListItem<MenuItemData>
            {                   
                Id = "spacer1",
                UIItemType = "SPACER"
            },
            new UIListItem<MenuItemData>
            {
                Id = "action-test",
                UITitle = "action_test_channel_a",
                UIIcon = "ic_list_play",
                UIItemType = "L10N-ITEM-DELETE"
            },
            new UIListItem<MenuItemData>
            {                   
                Id = "spacer1",
                UIItemType = "SPACER"
            },
            new UIListItem<MenuItemData>
            { 
                Id = "action-delete",
                UITitle = "wireless_button_unassociate_title",
                UIIcon = "ic_list_delete",
                UIItemType = "L10N-ITEM-DELETE"
            }
        };
    }
}
