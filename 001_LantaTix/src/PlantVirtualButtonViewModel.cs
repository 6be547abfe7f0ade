/*
 * Supplies the virtual button action list: rename, test and delete, separated by spacers.
 * ExecuteUpdateItemsAsync keeps the full template when VirtualButtonDeviceCount is zero, otherwise
 * drops only "action-delete", and then raises OnModelChanged so a bound adapter redraws.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using Android.Content;
using Android.Widget;

namespace LantaTix
{
	public class PlantVirtualButtonViewModel : UIListItemViewModel
	{
        /// <summary>
        /// Must be set before the update command runs, since it decides whether delete is offered.
        /// </summary>
        public int VirtualButtonDeviceCount { get; set; }

        /// <summary>
        /// Plain and MenuItemData-typed entries are mixed in one IUIListItem array; both spacers
        /// use Id "spacer1".
        /// </summary>
        private static readonly IUIListItem[] items = new IUIListItem[]
        {
            new UIListItem
            { 
                Id = "action-rename",
                UITitle = "virtual_button_overview_menu_rename_title",
                UIText = "virtual_button_overview_menu_rename_subtitle",
                UIIcon = "ic_list_appearance",
                UIItemType = "L10N-ITEM",
                UIAction = "ic_chevron_right"
            },
            new UIListItem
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
            new UIListItem
            { 
                Id = "action-delete",
                UITitle = "plant_scenario_remove_title",
                UIIcon = "ic_list_delete",
                UIItemType = "L10N-ITEM-DELETE"
            }
        };
		protected override async Task ExecuteUpdateItemsAsync()
		{
            // Example: a count of 3 leaves four entries: rename, spacer1, test and the trailing
            // spacer1, which stays because only the delete Id is filtered out.
            if (VirtualButtonDeviceCount != 0)
            {
                Items = (from x in items where (x.Id != "action-delete") select x).ToList (); // remove removal
            }
            else
            {
                // With a count of 0, the shared static array itself is assigned, not a copy.
                Items = items;
            }
            OnModelChanged();
            await Task.CompletedTask;
		}
	}
}
