/*
 * Base for list view models: holds a display-item list that is empty at construction, and HasItems
 * reports whether it has entries.
 */
using System.Collections.Generic;
using LantaTix.Common;

namespace LantaTix
{
    public abstract class UIGenericViewModel
        : UIModelBase, IUIGenericViewModel
    {
        protected UIGenericViewModel()
        {
            Items = new List<IDisplayItem>();
        }

        public IList<IDisplayItem> Items { get; protected set; }

        public bool HasItems { get { return Items.Count > 0; } }
    }
}
