/*
 * Types for list screens: a plain list item with display fields, a variant carrying a typed
 * payload, and a base view model that holds the items and refreshes them through a command.
 * Subclasses supply ExecuteUpdateItemsAsync, which UpdateItems runs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LantaTix
{
    public class UIListItem : IUIListItem
    {
        public string Id { get; set; }
        /// <summary>
        /// UpdateId always mirrors Id, so setting Id changes both.
        /// </summary>
        public string UpdateId => this.Id;
        public string UITitle { get; set; }
        public string UIText { get; set; }
        public string UIIcon { get; set; }
        public string UIColor { get; set; }
        public string UIAction { get; set; }
        public string UIItemType { get; set; }
        public bool UISelectedState { get; set; }
    }

    public class UIListItem<T> : UIListItem
    {
        public T Data { get; set; }
    }

    public abstract class UIListItemViewModel : UIModelBase, IUIListItemViewModel
    {
        protected abstract Task ExecuteUpdateItemsAsync();

        protected UIListItemViewModel() : base()
        {
            this.Items = new List<IUIListItem>();
            // The command is built in the base constructor but calls the subclass override only
            // when it is executed.
            this.UpdateItems = new Command(new System.Func<Task>(ExecuteUpdateItemsAsync));
        }

        public IList<IUIListItem> Items { get; protected set; }
        public Command UpdateItems { get; }

        /// <summary>
        /// HasItems raises no change notification of its own.
        /// </summary>
        public bool HasItems => this.Items.Count > 0;
    }
}
