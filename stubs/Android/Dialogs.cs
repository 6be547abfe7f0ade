// Stands in for Android dialogs: Dialog and AlertDialog (platform and AppCompat), shown over their activity with pressable buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Content
{
	public interface IDialogInterface
	{
		void Dismiss();
	}

	public interface IDialogInterfaceOnClickListener
	{
		void OnClick(IDialogInterface dialog, int which);
	}

	public enum DialogButtonType
	{
		Positive = -1,
		Negative = -2,
		Neutral = -3,
	}
}

namespace Android.App
{
	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		public Dialog(Context context)
		{
			Context = context;
		}

		public Context Context { get; }

		/// <summary>The dialog fragment that owns this dialog, told of cancel and dismiss.</summary>
		internal AndroidX.Fragment.App.DialogFragment Fragment { get; set; }

		internal View Content { get; private set; }

		internal virtual string Title => null;

		internal bool IsShowing { get; private set; }

		public void SetContentView(View view)
		{
			Content = view;
		}

		public T FindViewById<T>(int id) where T : View => (T)Content?.FindViewById(id);

		public void Show()
		{
			if (IsShowing)
				return;
			IsShowing = true;
			((Activity)Context).Dialogs.Add(this);
		}

		public void Dismiss()
		{
			if (!IsShowing)
				return;
			IsShowing = false;
			((Activity)Context).Dialogs.Remove(this);
			Fragment?.OnDismiss(this);
		}

		/// <summary>Back pressed over the dialog.</summary>
		internal void Cancel()
		{
			Fragment?.OnCancel(this);
			Dismiss();
		}

		/// <summary>Views of the dialog in screen order: its own parts, then the content.</summary>
		internal virtual IEnumerable<View> Views => Content == null ? Enumerable.Empty<View>() : new[] { Content };

		/// <summary>Presses a dialog button (positive, negative, neutral) or picks the nth item; false if the dialog has none.</summary>
		internal virtual bool Press(string which) => false;
	}

	public class AlertDialog : Dialog
	{
		internal readonly Dictionary<DialogButtonType, Button> Buttons = new Dictionary<DialogButtonType, Button>();
		internal string TitleText, Message;
		internal string[] Items;
		internal Action<int> ItemClick;

		protected AlertDialog(Context context) : base(context)
		{
		}

		internal override string Title => TitleText;

		/// <summary>A dialog button that runs the click, then closes the dialog.</summary>
		internal Button Button(Context context, string text, Action click)
		{
			var button = new Button(context) { Text = text };
			button.Click += (sender, e) =>
			{
				click();
				Dismiss();
			};
			return button;
		}

		public Button GetButton(int whichButton) => Buttons.TryGetValue((DialogButtonType)whichButton, out var button) ? button : null;

		internal override IEnumerable<View> Views
		{
			get
			{
				if (Message != null)
					yield return new TextView(Context) { Text = Message };
				foreach (var view in base.Views)
					yield return view;
				for (int i = 0; Items != null && i < Items.Length; i++)
					yield return new TextView(Context) { Text = i + ": " + Items[i] };
				foreach (var button in Buttons.Values)
					yield return button;
			}
		}

		internal override bool Press(string which)
		{
			if (int.TryParse(which, out var position) && Items != null)
			{
				ItemClick?.Invoke(position);
				Dismiss();
				return true;
			}
			return Enum.TryParse<DialogButtonType>(which, true, out var type) && Buttons.TryGetValue(type, out var button) && button.Enabled && button.PerformClick();
		}

		public class Builder : Builder<Builder, AlertDialog>
		{
			public Builder(Context context) : base(context, c => new AlertDialog(c))
			{
			}
		}
	}

	/// <summary>The builder both AlertDialog classes share; each method returns the builder for chaining.</summary>
	public abstract class Builder<TBuilder, TDialog> : Java.Lang.Object where TBuilder : Builder<TBuilder, TDialog> where TDialog : AlertDialog
	{
		readonly Context context;
		readonly Func<Context, TDialog> create;
		readonly List<Action<TDialog>> steps = new List<Action<TDialog>>();

		protected Builder(Context context, Func<Context, TDialog> create)
		{
			this.context = context;
			this.create = create;
		}

		TBuilder With(Action<TDialog> step)
		{
			steps.Add(step);
			return (TBuilder)this;
		}

		string Text(int resId) => context.Resources.GetString(resId);

		public TBuilder SetTitle(string title) => With(d => d.TitleText = title);

		public TBuilder SetTitle(int titleId) => SetTitle(Text(titleId));

		public TBuilder SetMessage(string message) => With(d => d.Message = message);

		public TBuilder SetMessage(int messageId) => SetMessage(Text(messageId));

		public TBuilder SetView(View view) => With(d => d.SetContentView(view));

		TBuilder SetButton(DialogButtonType type, string text, Action<TDialog> click) => With(d => d.Buttons[type] = d.Button(context, text, () => click(d)));

		public TBuilder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Positive, text, d => handler?.Invoke(d, new DialogClickEventArgs((int)DialogButtonType.Positive)));

		public TBuilder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(Text(textId), handler);

		public TBuilder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) => SetButton(DialogButtonType.Positive, text, d => listener?.OnClick(d, (int)DialogButtonType.Positive));

		public TBuilder SetPositiveButton(int textId, IDialogInterfaceOnClickListener listener) => SetPositiveButton(Text(textId), listener);

		public TBuilder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Negative, text, d => handler?.Invoke(d, new DialogClickEventArgs((int)DialogButtonType.Negative)));

		public TBuilder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(Text(textId), handler);

		public TBuilder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) => SetButton(DialogButtonType.Negative, text, d => listener?.OnClick(d, (int)DialogButtonType.Negative));

		public TBuilder SetNegativeButton(int textId, IDialogInterfaceOnClickListener listener) => SetNegativeButton(Text(textId), listener);

		public TBuilder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) => With(d =>
		{
			d.Items = items;
			d.ItemClick = position => handler?.Invoke(d, new DialogClickEventArgs(position));
		});

		public TBuilder SetItems(string[] items, IDialogInterfaceOnClickListener listener) => With(d =>
		{
			d.Items = items;
			d.ItemClick = position => listener?.OnClick(d, position);
		});

		public TDialog Create()
		{
			var dialog = create(context);
			foreach (var step in steps)
				step(dialog);
			return dialog;
		}

		public TDialog Show()
		{
			var dialog = Create();
			dialog.Show();
			return dialog;
		}
	}

	public class DialogClickEventArgs : EventArgs
	{
		internal DialogClickEventArgs(int which)
		{
			Which = which;
		}

		public int Which { get; }
	}
}

namespace AndroidX.AppCompat.App
{
	public class AlertDialog : Android.App.AlertDialog
	{
		AlertDialog(Context context) : base(context)
		{
		}

		public new class Builder : Android.App.Builder<Builder, AlertDialog>
		{
			public Builder(Context context) : base(context, c => new AlertDialog(c))
			{
			}
		}
	}
}

namespace Android.Widget
{
	/// <summary>A menu popped up over a view; shown as a dialog whose items the user picks by number.</summary>
	public class PopupMenu : Java.Lang.Object
	{
		readonly Context context;

		/// <summary>
		/// The anchor is ignored: the menu appears as an item list in an alert dialog rather than
		/// as a popup placed by the view, as Android does it.
		/// </summary>
		public PopupMenu(Context context, View anchor)
		{
			this.context = context;
		}

		public IMenu Menu { get; } = new Views.Menu(null);

		public MenuInflater MenuInflater => new MenuInflater(context);

		public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

		public void Show()
		{
			var items = ((Views.Menu)Menu).Items.Where(i => i.IsVisible).ToList();
			new Android.App.AlertDialog.Builder(context)
				.SetItems(items.Select(i => i.TitleFormatted).ToArray(), (sender, e) => MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(items[e.Which])))
				.Show();
		}

		public class MenuItemClickEventArgs : EventArgs
		{
			internal MenuItemClickEventArgs(IMenuItem item)
			{
				Item = item;
			}

			public IMenuItem Item { get; }
		}
	}
}
