/*
 * Contracts for list-based UI. IUIListItem exposes string fields for id, update id, type, title,
 * text, icon, color and action, plus a settable selection flag. Two view models each expose an
 * item list and a ModelChanged event.
 */
using System;
using System.Collections.Generic;
using LantaTix.Common;

namespace LantaTix
{
    public interface IUIListItem
    {
        string Id { get; }
        string UpdateId { get; }
        string UIItemType { get; }
        string UITitle { get; }
        string UIText { get; }
        string UIIcon { get; }
        string UIColor { get; }
        string UIAction { get; }
        bool UISelectedState { get; set; }
    }

    public interface IUIGenericViewModel
    {
        IList<IDisplayItem> Items { get; }
        event EventHandler<ModelChangedEventArgs> ModelChanged;
    }
    
    public interface IUIListItemViewModel
    {
        IList<IUIListItem> Items { get; }
        event EventHandler<ModelChangedEventArgs> ModelChanged;
    }
}
