/*
 * Picks the static menu shown on a device's overview screen from the family and tag in the
 * assigned DeviceInfo. Three fixed arrays of UIListItem<MenuItemData> describe the rows. Each row
 * has an action Id, title and subtitle keys, an icon name, an item type and an optional trailing
 * action icon. ExecuteUpdateItemsAsync chooses one array, assigns it to Items and then calls
 * OnModelChanged, so DeviceInfo has to be set before the update runs. The three menus differ only
 * in their channel rows; every other row is identical in all of them.
 */
using LantaTix.Configurations;
using LantaTix.Common;
using System;
using System.Threading.Tasks;

namespace LantaTix
{
    public class DeviceOverviewViewModel : UIListItemViewModel
    {
        /// <summary>
        /// DeviceInfo must be non-null before ExecuteUpdateItemsAsync runs. Its Is13xxFamily,
        /// Is15xxFamily and Tag values are read there, and a null value fails with a
        /// NullReferenceException at the first family check.
        /// </summary>
        public DeviceInfo DeviceInfo { get; set; }

        /// <summary>
        /// Menu for 13xx-family devices whose tag is not 1321, with thirteen rows. It is the only
        /// array with two channel rows, action-channel1 and action-channel2, and each has its own
        /// numbered title, subtitle and icon. Update, reset, delete and the spacers carry no
        /// UIAction, so they get no trailing chevron value. The arrays are static readonly, so the
        /// same array instance goes to every view model that selects it. Changing an element
        /// through Items would change it for all of them.
        /// </summary>
        private static readonly UIListItem<MenuItemData>[] device13items = new UIListItem<MenuItemData>[]
        {
                            new UIListItem<MenuItemData> {
                                // Rows are told apart by Id rather than by icon, because icons
                                // repeat: clone and become-master both use ic_list_link. Both
                                // spacer rows in each array share the Id spacer1, so a lookup by
                                // Id reaches the first spacer. The type L10N-ITEM-DELETE is used
                                // for update, reset, clone and become-master as well as delete.
                                Id = "action-rename",
                                UITitle = "deviceoverview_menu_rename_title",
                                UIText = "deviceoverview_menu_rename_subtitle",
                                UIIcon = "ic_list_appearance",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-channel1",
                                UITitle = "deviceoverview_menu_channel1_title",
                                UIText = "deviceoverview_menu_channel1_subtitle",
                                UIIcon = "ic_list_channel1",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-channel2",
                                UITitle = "deviceoverview_menu_channel2_title",
                                UIText = "deviceoverview_menu_channel2_subtitle",
                                UIIcon = "ic_list_channel2",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-virtual-buttons",
                                UITitle = "deviceoverview_menu_virtual_buttons_title",
                                UIText = "deviceoverview_menu_virtual_buttons_subtitle",
                                UIIcon = "ic_list_scenario",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-wireless-buttons",
                                UITitle = "deviceoverview_menu_wireless_buttons_title",
                                UIText = "deviceoverview_menu_wireless_buttons_subtitle",
                                UIIcon = "ic_list_wireless",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-finder-buttons",
                                UITitle = "deviceoverview_menu_finder_buttons_title",
                                UIText = "deviceoverview_menu_finder_buttons_subtitle",
                                UIIcon = "ic_list_finder_button",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "spacer1",
                                UIItemType = "SPACER"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-update",
                                UITitle = "action_update",
                                UIIcon = "ic_list_update",
                                UIItemType = "L10N-ITEM-DELETE"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-reset",
                                UITitle = "action_reset",
                                UIIcon = "ic_list_restore",
                                UIItemType = "L10N-ITEM-DELETE"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-clone",
                                UITitle = "deviceoverview_menu_clone_title",
                                UIText = "deviceoverview_menu_clone_subtitle",
                                UIIcon = "ic_list_link",
                                UIItemType = "L10N-ITEM-DELETE",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-become-master",
                                UITitle = "deviceoverview_menu_become_master_title",
                                UIText = "deviceoverview_menu_become_master_subtitle",
                                UIIcon = "ic_list_link",
                                UIItemType = "L10N-ITEM-DELETE",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "spacer1",
                                UIItemType = "SPACER"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-delete",
                                UITitle = "action_delete",
                                UIIcon = "ic_list_delete",
                                UIItemType = "L10N-ITEM-DELETE"
                            }
        };

        /// <summary>
        /// Menu for the 13xx device with tag 1321. It has the same twelve other rows as
        /// device13items, but the two channel rows are replaced by one. That row keeps the Id
        /// action-channel1 while showing the generic channel title, subtitle and ic_list_channel
        /// icon. Code matching on Ids therefore handles it like the first channel of a two-channel
        /// device, while the user sees a single channel. FinderButtonsViewModel likewise treats tag
        /// 1321 as having channel 1 only.
        /// </summary>
        private static readonly UIListItem<MenuItemData>[] device1321items = new UIListItem<MenuItemData>[]
        {
                            new UIListItem<MenuItemData> {
                                // The order of rows is the display order. It matches the other two
                                // menus: rename, channel, the three association rows, a spacer,
                                // then the maintenance rows and delete after a second spacer.
                                Id = "action-rename",
                                UITitle = "deviceoverview_menu_rename_title",
                                UIText = "deviceoverview_menu_rename_subtitle",
                                UIIcon = "ic_list_appearance",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-channel1",
                                UITitle = "deviceoverview_menu_channel_title",
                                UIText = "deviceoverview_menu_channel_subtitle",
                                UIIcon = "ic_list_channel",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-virtual-buttons",
                                UITitle = "deviceoverview_menu_virtual_buttons_title",
                                UIText = "deviceoverview_menu_virtual_buttons_subtitle",
                                UIIcon = "ic_list_scenario",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-wireless-buttons",
                                UITitle = "deviceoverview_menu_wireless_buttons_title",
                                UIText = "deviceoverview_menu_wireless_buttons_subtitle",
                                UIIcon = "ic_list_wireless",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-finder-buttons",
                                UITitle = "deviceoverview_menu_finder_buttons_title",
                                UIText = "deviceoverview_menu_finder_buttons_subtitle",
                                UIIcon = "ic_list_finder_button",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "spacer1",
                                UIItemType = "SPACER"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-update",
                                UITitle = "action_update",
                                UIIcon = "ic_list_update",
                                UIItemType = "L10N-ITEM-DELETE"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-reset",
                                UITitle = "action_reset",
                                UIIcon = "ic_list_restore",
                                UIItemType = "L10N-ITEM-DELETE"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-clone",
                                UITitle = "deviceoverview_menu_clone_title",
                                UIText = "deviceoverview_menu_clone_subtitle",
                                UIIcon = "ic_list_link",
                                UIItemType = "L10N-ITEM-DELETE",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-become-master",
                                UITitle = "deviceoverview_menu_become_master_title",
                                UIText = "deviceoverview_menu_become_master_subtitle",
                                UIIcon = "ic_list_link",
                                UIItemType = "L10N-ITEM-DELETE",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "spacer1",
                                UIItemType = "SPACER"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-delete",
                                UITitle = "action_delete",
                                UIIcon = "ic_list_delete",
                                UIItemType = "L10N-ITEM-DELETE"
                            }
        };

        /// <summary>
        /// Menu for 15xx-family devices, also with a single channel row using the generic title and
        /// icon. Its Id is action-channel rather than action-channel1, so a handler that only
        /// recognizes action-channel1 will not react to this row. Per-family channel handling
        /// depends on which of the two Ids arrives.
        /// </summary>
        private static readonly UIListItem<MenuItemData>[] device15items = new UIListItem<MenuItemData>[]
        {
                            new UIListItem<MenuItemData> {
                                // The remaining rows match the 1321 menu row for row, so this menu
                                // also has twelve entries.
                                Id = "action-rename",
                                UITitle = "deviceoverview_menu_rename_title",
                                UIText = "deviceoverview_menu_rename_subtitle",
                                UIIcon = "ic_list_appearance",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-channel",
                                UITitle = "deviceoverview_menu_channel_title",
                                UIText = "deviceoverview_menu_channel_subtitle",
                                UIIcon = "ic_list_channel",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-virtual-buttons",
                                UITitle = "deviceoverview_menu_virtual_buttons_title",
                                UIText = "deviceoverview_menu_virtual_buttons_subtitle",
                                UIIcon = "ic_list_scenario",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-wireless-buttons",
                                UITitle = "deviceoverview_menu_wireless_buttons_title",
                                UIText = "deviceoverview_menu_wireless_buttons_subtitle",
                                UIIcon = "ic_list_wireless",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-associate-finder-buttons",
                                UITitle = "deviceoverview_menu_finder_buttons_title",
                                UIText = "deviceoverview_menu_finder_buttons_subtitle",
                                UIIcon = "ic_list_finder_button",
                                UIItemType = "L10N-ITEM",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "spacer1",
                                UIItemType = "SPACER"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-update",
                                UITitle = "action_update",
                                UIIcon = "ic_list_update",
                                UIItemType = "L10N-ITEM-DELETE"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-reset",
                                UITitle = "action_reset",
                                UIIcon = "ic_list_restore",
                                UIItemType = "L10N-ITEM-DELETE"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-clone",
                                UITitle = "deviceoverview_menu_clone_title",
                                UIText = "deviceoverview_menu_clone_subtitle",
                                UIIcon = "ic_list_link",
                                UIItemType = "L10N-ITEM-DELETE",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-become-master",
                                UITitle = "deviceoverview_menu_become_master_title",
                                UIText = "deviceoverview_menu_become_master_subtitle",
                                UIIcon = "ic_list_link",
                                UIItemType = "L10N-ITEM-DELETE",
                                UIAction = "ic_chevron_right"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "spacer1",
                                UIItemType = "SPACER"
                            },
                            new UIListItem<MenuItemData> {
                                Id = "action-delete",
                                UITitle = "action_delete",
                                UIIcon = "ic_list_delete",
                                UIItemType = "L10N-ITEM-DELETE"
                            }
        };

        /// <summary>
        /// The only awaited work is Task.CompletedTask, which just satisfies the async signature.
        /// The method therefore finishes synchronously. Because the method is async, the exception
        /// raised for an unknown device is stored in the returned task, which comes back faulted,
        /// instead of being thrown straight out of the call.
        /// </summary>
        protected override async Task ExecuteUpdateItemsAsync()
        {
            // The 13xx check runs before the 15xx check, so a DeviceInfo that reports both
            // families gets a 13xx menu.
            if (DeviceInfo.Is13xxFamily)
            {
                // Only the exact tag string 1321 gets the single-channel 13xx menu. For example,
                // tag 1321 yields device1321items, while any other 13xx tag yields device13items.
                // The == comparison on strings is ordinal and case-sensitive, so a differently
                // cased or padded tag falls into the two-channel branch.
                if (DeviceInfo.Tag == "1321")
                {
                    // Single channel row with Id action-channel1.
                    Items = device1321items;
                }
                else
                {
                    // Two channel rows, action-channel1 and action-channel2.
                    Items = device13items;
                }
            }
            else if (DeviceInfo.Is15xxFamily)
            {
                // Single channel row with Id action-channel.
                Items = device15items;
            }
            else
            {
                // For a device in neither family the update ends here. Items keeps whatever it
                // held before, and OnModelChanged is not called.
                throw new Exception("device not recognized");
            }

            // OnModelChanged is called only after Items holds the chosen array, so anything
            // reacting to it reads the new menu.
            OnModelChanged();

            await Task.CompletedTask;
        }
    }
}
