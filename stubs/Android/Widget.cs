// Stands in for Android.Widget: text, buttons, checkable and seek views, layouts, list views with their adapters, toasts.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public class TextView : View
	{
		string text = "";

		public TextView(Context context) : base(context)
		{
		}

		public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			if (attrs is XmlAttributeSet set)
			{
				text = set["text"] ?? "";
				Hint = set["hint"];
			}
		}

		public virtual string Text
		{
			get => text;
			set
			{
				text = value ?? "";
				AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new Editable(text)));
			}
		}

		public string Hint { get; set; }

		public Java.Lang.ICharSequence TextFormatted
		{
			// Returns the plain text as a new spannable, dropping any spans given to the setter,
			// unlike Android, where the formatted text keeps its spans.
			get => new SpannableString(Text);
			set
			{
				Text = value?.ToString();
				spanned = value as SpannableString;
			}
		}

		SpannableString spanned;

		/// <summary>A tap on linked text reaches the link's span.</summary>
		internal override bool IsClickable => base.IsClickable || spanned?.Spans.OfType<Text.Style.ClickableSpan>().Any() == true;

		/// <summary>
		/// Calls every clickable span's OnClick before the base click in this stub, unlike Android,
		/// where PerformClick only runs the click listener and link spans react to touches through
		/// the movement method.
		/// </summary>
		public override bool PerformClick()
		{
			foreach (var span in spanned?.Spans.OfType<Text.Style.ClickableSpan>().ToList() ?? new List<Text.Style.ClickableSpan>())
				span.OnClick(this);
			return base.PerformClick();
		}

		public InputTypes InputType { get; set; }

		public Text.Method.IMovementMethod MovementMethod { get; set; }

		/// <summary>
		/// Ignores the color in this stub, unlike Android, which sets the text color.
		/// </summary>
		public void SetTextColor(Graphics.Color color)
		{
		}

		/// <summary>
		/// Ignores the resource ids in this stub, unlike Android, which draws those drawables
		/// beside the text.
		/// </summary>
		public void SetCompoundDrawablesWithIntrinsicBounds(int left, int top, int right, int bottom)
		{
		}

		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

		public event EventHandler<EditorActionEventArgs> EditorAction;

		public void SetText(int resid) => Text = Resources.GetString(resid);

		internal override void Enter(string text) => Text = text;

		internal override string Shown => "\"" + Text + "\"";

		/// <summary>The user presses the keyboard's action key (done, next...).</summary>
		internal void PressAction(Views.InputMethods.ImeAction action) => EditorAction?.Invoke(this, new EditorActionEventArgs(action));

		public class EditorActionEventArgs : EventArgs
		{
			internal EditorActionEventArgs(Views.InputMethods.ImeAction actionId)
			{
				ActionId = actionId;
			}

			public Views.InputMethods.ImeAction ActionId { get; }

			public bool Handled { get; set; }
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context)
		{
		}

		public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		internal override bool IsClickable => true;
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context)
		{
		}

		public Button(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public abstract class CompoundButton : Button
	{
		bool isChecked;

		protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			isChecked = (attrs as XmlAttributeSet)?["checked"] == "true";
		}

		public virtual bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value)
					return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public virtual void Toggle() => Checked = !Checked;

		internal override bool IsClickable => true;

		public override bool PerformClick()
		{
			Toggle();
			return base.PerformClick();
		}

		internal override string Shown => (Checked ? "[x] " : "[ ] ") + base.Shown;

		public class CheckedChangeEventArgs : EventArgs
		{
			internal CheckedChangeEventArgs(bool isChecked)
			{
				IsChecked = isChecked;
			}

			public bool IsChecked { get; }
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class ToggleButton : CompoundButton
	{
		public ToggleButton(Context context) : base(context, null)
		{
		}

		public ToggleButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ToggleButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
		{
		}

		public string TextOn { get; set; }

		public string TextOff { get; set; }

		internal override string Shown => (Checked ? "[x] " : "[ ] ") + "\"" + (Checked ? TextOn : TextOff) + "\"";
	}

	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		/// <summary>A radio button is only checked by a tap, never unchecked; its group unchecks the others.</summary>
		public override void Toggle()
		{
			if (Checked)
				return;
			Checked = true;
			if (Parent is RadioGroup group)
				foreach (var other in group.Children.OfType<RadioButton>().Where(r => r != this))
					other.Checked = false;
		}
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context)
		{
		}

		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class RadioGroup : LinearLayout
	{
		public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class FrameLayout : ViewGroup
	{
		public new class LayoutParams : ViewGroup.LayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			public GravityFlags Gravity { get; set; }

			/// <summary>
			/// Ignores the margins in this stub, unlike Android, which stores them for layout.
			/// </summary>
			public void SetMargins(int left, int top, int right, int bottom)
			{
			}
		}

		public FrameLayout(Context context) : base(context)
		{
		}

		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context)
		{
		}

		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Source = (attrs as XmlAttributeSet)?.Get(Content.Res.ResourceTable.AndroidNamespace, "src");
		}

		public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
		{
		}

		/// <summary>Where the shown image came from: a drawable name, a file or a URL.</summary>
		internal string Source { get; set; }

		public void SetImageResource(int resId)
		{
			Source = resId == 0 ? null : "@drawable/" + Content.Res.ResourceTable.Name(resId).name;
			Drawable = resId == 0 ? null : Content.Res.ResourceTable.Open("Resources/drawable/" + Content.Res.ResourceTable.Name(resId).name + ".xml") is System.IO.Stream file
				&& System.Xml.Linq.XDocument.Load(file).Root.Name.LocalName == "animation-list" ? new Graphics.Drawables.AnimationDrawable() : new Graphics.Drawables.Drawable();
		}

		public Graphics.Drawables.Drawable Drawable { get; private set; }

		internal override string Shown => Source == null ? null : "<" + Source + ">";
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}
	}

	public class ProgressBar : View
	{
		int progress;

		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			if (attrs is XmlAttributeSet set)
			{
				Max = int.TryParse(set["max"], out var max) ? max : 100;
				progress = int.TryParse(set["progress"], out var value) ? value : 0;
			}
		}

		public int Max { get; set; } = 100;

		public virtual int Progress
		{
			get => progress;
			set
			{
				progress = Math.Clamp(value, 0, Max);
				// Notifies even when the clamped value equals the old one, unlike Android, which
				// skips the change callback when the progress stays the same.
				OnProgressChanged(false);
			}
		}

		public void IncrementProgressBy(int diff) => Progress += diff;

		internal virtual void OnProgressChanged(bool fromUser)
		{
		}

		internal override string Shown => Progress + "/" + Max;
	}

	public class SeekBar : ProgressBar
	{
		public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

		public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

		internal override void OnProgressChanged(bool fromUser) => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, Progress, fromUser));

		/// <summary>The user drags the thumb to a value and lets go.</summary>
		internal void Drag(int value)
		{
			base.Progress = value;
			OnProgressChanged(true);
			StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
		}

		public override int Progress
		{
			get => base.Progress;
			set => base.Progress = value;
		}

		public class ProgressChangedEventArgs : EventArgs
		{
			internal ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser)
			{
				SeekBar = seekBar;
				Progress = progress;
				FromUser = fromUser;
			}

			public SeekBar SeekBar { get; }

			public int Progress { get; }

			public bool FromUser { get; }
		}

		public class StopTrackingTouchEventArgs : EventArgs
		{
			internal StopTrackingTouchEventArgs(SeekBar seekBar)
			{
				SeekBar = seekBar;
			}

			public SeekBar SeekBar { get; }
		}
	}

	public enum ToastLength
	{
		Short = 0,
		Long = 1,
	}

	public class Toast : Java.Lang.Object
	{
		readonly string text;

		Toast(string text)
		{
			this.text = text;
		}

		/// <summary>
		/// The duration is ignored here and Show prints the text at once, unlike Android, which
		/// shows the toast on screen for a short or long time.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

		public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.Resources.GetString(resId));

		public void Show() => Host.Phone.Print("TOAST: " + text);
	}

	public interface IAdapter
	{
		int Count { get; }

		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter
	{
	}

	public interface ISpinnerAdapter : IAdapter
	{
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		internal event Action Changed;

		public abstract int Count { get; }

		public abstract Java.Lang.Object GetItem(int position);

		public abstract long GetItemId(int position);

		public abstract View GetView(int position, View convertView, ViewGroup parent);

		public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);

		public virtual int ViewTypeCount => 1;

		public virtual int GetItemViewType(int position) => 0;

		public void NotifyDataSetChanged() => Changed?.Invoke();
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }

		public override Java.Lang.Object GetItem(int position) => null;
	}

	public class ArrayAdapter : BaseAdapter
	{
		public static ArrayAdapter CreateFromResource(Context context, int textArrayResId, int textViewResId) => new ArrayAdapter(context, textViewResId, context.Resources.GetStringArray(textArrayResId));

		readonly Context context;
		readonly int resource;
		readonly List<object> items;

		public ArrayAdapter(Context context, int textViewResourceId, System.Collections.IList objects)
		{
			this.context = context;
			resource = textViewResourceId;
			items = objects.Cast<object>().ToList();
		}

		/// <summary>
		/// Ignores the layout in this stub, unlike Android, which inflates drop-down rows from it.
		/// </summary>
		public void SetDropDownViewResource(int resource)
		{
		}

		public override int Count => items.Count;

		public override Java.Lang.Object GetItem(int position) => new Java.Lang.String(items[position]?.ToString());

		public override long GetItemId(int position) => position;

		/// <summary>
		/// Always inflates a new view and ignores convertView, unlike Android's ArrayAdapter, which
		/// reuses a view passed in.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = (TextView)LayoutInflater.From(context).Inflate(resource, parent, false);
			view.Text = items[position]?.ToString();
			return view;
		}
	}

	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, (System.Collections.IList)objects.ToList())
		{
		}
	}

	/// <summary>A view showing one item view per adapter position.</summary>
	public abstract class AdapterView : ViewGroup
	{
		IAdapter adapter;
		List<View> items = new List<View>();
		bool layoutPosted;

		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		internal IAdapter RawAdapter
		{
			get => adapter;
			set
			{
				adapter = value;
				if (value is BaseAdapter notifying)
					notifying.Changed += RequestItems;
				RequestItems();
			}
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;

		internal override IEnumerable<View> Children => items;

		/// <summary>Asks the adapter for every item view on the next pass of the UI loop, as a layout pass would.</summary>
		internal void RequestItems()
		{
			if (layoutPosted)
				return;
			layoutPosted = true;
			Looper.MainLooper.Post(() =>
			{
				layoutPosted = false;
				items = Enumerable.Range(0, adapter?.Count ?? 0).Select(i => adapter.GetView(i, null, this)).ToList();
				foreach (var item in items)
					item.Parent = this;
				OnItemsLaid();
			});
		}

		internal virtual void OnItemsLaid()
		{
		}

		/// <summary>The user taps the item view at this position.</summary>
		internal virtual void ClickItem(int position) => ItemClick?.Invoke(this, new ItemClickEventArgs(this, items[position], position, position));

		internal int PositionOf(View item) => items.IndexOf(item);

		public class ItemClickEventArgs : EventArgs
		{
			internal ItemClickEventArgs(AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; }

			public View View { get; }

			public int Position { get; }

			public long Id { get; }
		}

		public class ItemSelectedEventArgs : ItemClickEventArgs
		{
			internal ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id)
			{
			}
		}
	}

	public class ListView : AdapterView
	{
		public ListView(Context context) : base(context, null)
		{
		}

		public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public IListAdapter Adapter
		{
			get => (IListAdapter)RawAdapter;
			set => RawAdapter = value;
		}
	}

	public class Spinner : AdapterView
	{
		int notified = -1;

		public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ISpinnerAdapter Adapter
		{
			get => (ISpinnerAdapter)RawAdapter;
			set => RawAdapter = value;
		}

		int selected;

		/// <summary>No position (-1) while the spinner has no items, as on a phone.</summary>
		public int SelectedItemPosition => RawAdapter?.Count > 0 ? selected : -1;

		public event EventHandler<ItemSelectedEventArgs> ItemSelected;

		public void SetSelection(int position)
		{
			selected = position;
			RequestItems();
		}

		/// <summary>As on a phone, the listener hears of the selection after the layout pass, the first one included.</summary>
		internal override void OnItemsLaid()
		{
			if (RawAdapter?.Count > 0 && notified != SelectedItemPosition)
			{
				notified = SelectedItemPosition;
				ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, Children.ElementAtOrDefault(SelectedItemPosition), SelectedItemPosition, SelectedItemPosition));
			}
		}

		internal override void ClickItem(int position) => SetSelection(position);

		internal override IEnumerable<View> ShownChildren => Children.Skip(SelectedItemPosition).Take(1);
	}
}

namespace Android.Text
{
	public interface IEditable : Java.Lang.ICharSequence, IEnumerable<char>
	{
	}

	sealed class Editable : Java.Lang.Object, IEditable
	{
		readonly string text;

		internal Editable(string text)
		{
			this.text = text;
		}

		public int Length() => text.Length;

		public IEnumerator<char> GetEnumerator() => text.GetEnumerator();

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

		public override string ToString() => text;
	}

	public class SpannableString : Java.Lang.Object, Java.Lang.ICharSequence
	{
		readonly string text;
		internal readonly List<object> Spans = new List<object>();

		public SpannableString(string source)
		{
			text = source;
		}

		public int Length() => text.Length;

		/// <summary>
		/// Keeps the span but ignores its range and flags, unlike Android, which applies it from
		/// start to end only.
		/// </summary>
		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) => Spans.Add(what);

		public override string ToString() => text;
	}

	public enum SpanTypes
	{
		ExclusiveExclusive = 0x21,
	}

	public enum InputTypes
	{
		ClassNumber = 2,
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		internal AfterTextChangedEventArgs(IEditable editable)
		{
			Editable = editable;
		}

		public IEditable Editable { get; }
	}
}

namespace Android.Views.InputMethods
{
	public enum ImeAction
	{
		Done = 6,
		Next = 5,
	}
}

namespace Android.Text.Style
{
	public abstract class ClickableSpan : Java.Lang.Object
	{
		public abstract void OnClick(View widget);
	}

	public class ForegroundColorSpan : Java.Lang.Object
	{
		/// <summary>
		/// The color is ignored in this stub, unlike Android, which colors the spanned text; the
		/// relative size span below likewise ignores its proportion.
		/// </summary>
		public ForegroundColorSpan(Graphics.Color color)
		{
		}
	}

	public class RelativeSizeSpan : Java.Lang.Object
	{
		public RelativeSizeSpan(float proportion)
		{
		}
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod
	{
	}

	public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
	{
		public static LinkMovementMethod Instance { get; } = new LinkMovementMethod();
	}
}

namespace Android.Text.Format
{
	public static class DateFormat
	{
		/// <summary>
		/// Always reports the 24-hour format in this stub, unlike Android, which follows the user's
		/// setting or locale.
		/// </summary>
		public static bool Is24HourFormat(Content.Context context) => true;
	}
}
