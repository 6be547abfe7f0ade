/*
 * Supplies the fixed menu for a finder button overview: rename, a spacer and delete. Each update
 * assigns the same static array and raises the model-changed notification so the adapter redraws.
 */
using System.Threading.Tasks;

namespace LantaTix
{
    public class BleFinderButtonViewModel : UIListItemViewModel
    {
        /// <summary>
        /// The Id values must match the cases in ExecuteMenuAction; the spacer's id matches none,
        /// so clicking it does nothing.
        /// </summary>
        static readonly UIListItem<MenuItemData>[] items = new UIListItem<MenuItemData>[]
        {
            new UIListItem<MenuItemData>()
            {
                Id = "action-rename",
                UITitle = "finder_button_overview_menu_rename_title",
                UIText = "finder_button_overview_menu_rename_subtitle",
                UIIcon = "ic_list_appearance",
                UIItemType = "L10N-ITEM",
                UIAction = "ic_chevron_right"
            },
            new UIListItem<MenuItemData>()
            {
                Id = "spacer1",
                UIItemType = "SPACER"
            },
            new UIListItem<MenuItemData>()
            {
                Id = "action-delete",
				UITitle = "finder_button_unassociate_title",
                UIIcon = "ic_list_delete",
                UIItemType = "L10N-ITEM-DELETE"
            }
		};

        protected override Task ExecuteUpdateItemsAsync()
        {
            // The shared static array is assigned directly, so every instance shows the same
            // items.
            Items = items;

            OnModelChanged();

            return Task.CompletedTask;
        }
    }
}
