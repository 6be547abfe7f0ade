// Stands in for Android.Views: the view tree, its state and events, layout inflation from the app's layouts, menus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Util;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8,
	}

	public class View : Java.Lang.Object
	{
		internal readonly List<EventHandler> clickHandlers = new List<EventHandler>();

		public View(Context context)
		{
			Context = context;
		}

		public View(Context context, IAttributeSet attrs) : this(context)
		{
			if (attrs is XmlAttributeSet set)
			{
				if (set["id"] is string id)
					Id = ResourceTable.Id("id", id.Substring(id.IndexOf('/') + 1));
				Visibility = set["visibility"] switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
				Enabled = set["enabled"] != "false";
			}
		}

		public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
		{
		}

		public Context Context { get; }

		public int Id { get; set; }

		public virtual ViewStates Visibility { get; set; }

		public virtual bool Enabled { get; set; } = true;

		public bool Clickable { get; set; }

		public bool LongClickable { get; set; }

		public bool Focusable { get; set; }

		public int PaddingLeft => 0;

		public int PaddingTop => 0;

		public int PaddingRight => 0;

		public int PaddingBottom => 0;

		public void SetLayerType(LayerType layerType, Graphics.Paint paint)
		{
		}

		public void SetWillNotDraw(bool willNotDraw)
		{
		}

		/// <summary>
		/// Does nothing in this stub, so unlike SetBackgroundResource it leaves no trace; on
		/// Android it replaces the view's background with the colour.
		/// </summary>
		public void SetBackgroundColor(Graphics.Color color)
		{
		}

		public Java.Lang.Object Tag { get; set; }

		internal ViewGroup Parent { get; set; }

		public Resources Resources => Context.Resources;

		public event EventHandler Click
		{
			add => clickHandlers.Add(value);
			remove => clickHandlers.Remove(value);
		}

		public event EventHandler<TouchEventArgs> Touch;

		internal bool HasTouch => Touch != null;

		/// <summary>A finger goes down on the view, moves on it or lifts from it, at x, y from its top left corner.</summary>
		internal bool PerformTouch(MotionEventActions action, float x = 0, float y = 0)
		{
			var e = new TouchEventArgs(new MotionEvent(action, x, y));
			if (Touch != null)
				Touch(this, e);
			else
				e.Handled = OnTouchEvent(e.Event);
			return e.Handled;
		}

		public virtual bool OnTouchEvent(MotionEvent e) => false;

		public class TouchEventArgs : EventArgs
		{
			internal TouchEventArgs(MotionEvent e)
			{
				Event = e;
			}

			public MotionEvent Event { get; }

			public bool Handled { get; set; } = true;
		}

		/// <summary>True when a tap here reaches a listener of this view.</summary>
		internal virtual bool IsClickable => clickHandlers.Count > 0;

		public virtual bool PerformClick()
		{
			foreach (var handler in clickHandlers.ToList())
				handler(this, EventArgs.Empty);
			return IsClickable;
		}

		public View FindViewById(int id) => id == 0 ? null : Find(v => v.Id == id);

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

		internal virtual View Find(Func<View, bool> match) => match(this) ? this : null;

		/// <summary>The views shown inside this one, in order.</summary>
		internal virtual IEnumerable<View> Children => Enumerable.Empty<View>();

		/// <summary>The children the screen shows: all of them, but a spinner's selected item and a pager's current page.</summary>
		internal virtual IEnumerable<View> ShownChildren => Children;

		/// <summary>The user enters text or a value into the view.</summary>
		internal virtual void Enter(string text) => throw new InvalidOperationException(GetType().Name + " takes no text");

		/// <summary>What the screen shows of this view besides its id and type, or null.</summary>
		internal virtual string Shown => null;

		public bool Post(Action action)
		{
			Looper.MainLooper.Post(action);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			Looper.MainLooper.Post(action, delayMillis);
			return true;
		}

		/// <summary>
		/// Does nothing here, so OnDraw runs only when Draw is called directly; on Android it
		/// schedules a redraw.
		/// </summary>
		public void Invalidate()
		{
		}

		public static View Inflate(Context context, int resource, ViewGroup root) => LayoutInflater.From(context).Inflate(resource, root);

		public bool RequestFocus() => true;

		public IBinder WindowToken => null;

		public void ClearAnimation()
		{
		}

		public int Width { get; private set; }

		public int Height { get; private set; }

		/// <summary>Gives the view its size on the screen, as a layout pass does.</summary>
		internal void Layout(int width, int height)
		{
			int oldWidth = Width, oldHeight = Height;
			Width = width;
			Height = height;
			OnSizeChanged(width, height, oldWidth, oldHeight);
		}

		public int MeasuredWidth { get; private set; }

		public virtual void Draw(Graphics.Canvas canvas) => OnDraw(canvas);

		protected virtual void OnDraw(Graphics.Canvas canvas)
		{
		}

		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));

		/// <summary>
		/// Records only the width in this stub; Android also records the measured height and gives
		/// it back through MeasuredHeight.
		/// </summary>
		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
		{
			MeasuredWidth = measuredWidth;
		}

		protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
		{
		}

		public static class MeasureSpec
		{
			public static int GetSize(int measureSpec) => measureSpec & 0x3fffffff;

			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3fffffff) | (int)mode;
		}

		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		/// <summary>
		/// Ignores its arguments in this stub, so the Padding properties stay 0; on Android they
		/// return the values set here.
		/// </summary>
		public void SetPadding(int left, int top, int right, int bottom)
		{
		}

		public void SetBackgroundResource(int resid) => BackgroundResource = resid;

		/// <summary>The colour or drawable resource last set as background, which some screens show state by.</summary>
		internal int BackgroundResource { get; private set; }
	}

	public class ViewGroup : View
	{
		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context)
		{
		}

		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			/// <summary>
			/// The width and height are dropped in this stub; Android keeps them in the Width and
			/// Height fields.
			/// </summary>
			public LayoutParams(int width, int height)
			{
			}
		}



		public void AddView(View child) => AddView(child, children.Count);

		/// <summary>
		/// A child that already has a parent is inserted anyway in this stub; Android throws
		/// IllegalStateException.
		/// </summary>
		public void AddView(View child, int index)
		{
			children.Insert(index, child);
			child.Parent = this;
		}

		public void RemoveView(View child)
		{
			if (children.Remove(child))
				child.Parent = null;
		}

		public void RemoveAllViews()
		{
			foreach (var child in children.ToList())
				RemoveView(child);
		}

		internal override IEnumerable<View> Children => children;

		public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

		internal override View Find(Func<View, bool> match) => base.Find(match) ?? Children.Select(c => c.Find(match)).FirstOrDefault(v => v != null);
	}

	public class LayoutInflater : Java.Lang.Object
	{
		static Dictionary<string, Type> viewTypes;
		readonly Context context;

		internal LayoutInflater(Context context)
		{
			this.context = context;
		}

		public static LayoutInflater From(Context context) => context is Activity activity ? activity.LayoutInflater : new LayoutInflater(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			View view;
			if (resource == Android.Resource.Layout.SimpleSpinnerItem || resource == Android.Resource.Layout.SimpleSpinnerDropDownItem)
				view = new Widget.TextView(context) { Id = Android.Resource.Id.Text1 };
			else
			{
				var element = ResourceTable.File("layout", resource).Root;
				if (element.Name.LocalName == "merge")
				{
					foreach (var child in element.Elements())
						root.AddView(Create(child));
					return root;
				}
				view = Create(element);
			}
			if (root != null && attachToRoot)
			{
				root.AddView(view);
				return root;
			}
			return view;
		}

		View Create(XElement element)
		{
			var name = element.Name.LocalName;
			if (name == "include")
			{
				var included = Inflate(ResourceTable.Id("layout", ((string)element.Attribute("layout")).Split('/')[1]), null);
				var id = (string)element.Attribute(ResourceTable.AndroidNamespace + "id");
				if (id != null)
					included.Id = ResourceTable.Id("id", id.Substring(id.IndexOf('/') + 1));
				return included;
			}
			if (name == "view")
				name = (string)element.Attribute("class");
			var type = ViewType(name);
			var attrs = new XmlAttributeSet(element);
			var view = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) }) != null
				? (View)Activator.CreateInstance(type, context, attrs)
				: (View)Activator.CreateInstance(type, context);
			foreach (var child in element.Elements())
				((ViewGroup)view).AddView(Create(child));
			return view;
		}

		/// <summary>The view class a layout names: Java-style full names, C# full names, or platform short names.</summary>
		static Type ViewType(string name)
		{
			if (viewTypes == null)
			{
				viewTypes = new Dictionary<string, Type>();
				foreach (var type in typeof(View).Assembly.GetTypes().Concat(Application.AppAssembly.GetTypes()).Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract))
				{
					viewTypes.TryAdd(type.FullName.ToLowerInvariant(), type);
					if (type.GetCustomAttribute<Runtime.RegisterAttribute>(false) is Runtime.RegisterAttribute register)
						viewTypes.TryAdd(register.Name.ToLowerInvariant(), type);
					if (type.Namespace == "Android.Widget" || type.Namespace == "Android.Views" || type.Namespace == "Android.Webkit")
						viewTypes.TryAdd(type.Name.ToLowerInvariant(), type);
				}
			}
			var key = name.ToLowerInvariant();
			if (key.StartsWith("com."))
				key = key.Substring(4);
			return viewTypes.TryGetValue(key, out var found) ? found : throw new InflateException("Binary XML file: Error inflating class " + name);
		}
	}

	public class InflateException : Exception
	{
		public InflateException(string message) : base(message)
		{
		}
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	sealed class WindowManager : Java.Lang.Object, IWindowManager
	{
		public Display DefaultDisplay { get; } = new Display();
	}

	/// <summary>The phone's screen, 1080 by 1920 pixels.</summary>
	public sealed class Display : Java.Lang.Object
	{
		public void GetMetrics(Util.DisplayMetrics outMetrics)
		{
			outMetrics.WidthPixels = 1080;
			outMetrics.HeightPixels = 1920;
		}
	}

	public sealed class Window : Java.Lang.Object
	{
		public void SetSoftInputMode(SoftInput mode)
		{
		}

		public void AddFlags(WindowManagerFlags flags)
		{
		}
	}

	[Flags]
	public enum SoftInput
	{
		StateHidden = 2,
		AdjustResize = 0x10,
		AdjustPan = 0x20,
	}

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 0x80,
	}

	[Flags]
	public enum GravityFlags
	{
		Center = 0x11,
	}

	public enum LayerType
	{
		None = 0,
		Software = 1,
	}

	public enum MeasureSpecMode
	{
		Unspecified = 0,
		Exactly = 0x40000000,
	}

	public enum MotionEventActions
	{
		Down = 0,
		Up = 1,
		Move = 2,
		Cancel = 3,
	}

	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float x, y;

		internal MotionEvent(MotionEventActions action, float x, float y)
		{
			Action = action;
			this.x = x;
			this.y = y;
		}

		public MotionEventActions Action { get; }

		public float GetX() => x;

		public float GetY() => y;
	}

	public class GestureDetector : Java.Lang.Object
	{
		readonly IOnGestureListener listener;
		MotionEvent down;

		public GestureDetector(IOnGestureListener listener)
		{
			this.listener = listener;
		}

		/// <summary>A move after the finger went down is a scroll from where it went down.</summary>
		public bool OnTouchEvent(MotionEvent e)
		{
			switch (e.Action)
			{
				case MotionEventActions.Down:
					down = e;
					return listener.OnDown(e);
				case MotionEventActions.Move:
					return listener.OnScroll(down, e, down.GetX() - e.GetX(), down.GetY() - e.GetY());
				default:
					// Up and Cancel both count as a single tap here, even after a scroll; Android
					// calls OnSingleTapUp only for an up that ends a tap, and this stub never
					// calls OnFling, OnLongPress or OnShowPress.
					return listener.OnSingleTapUp(e);
			}
		}

		public interface IOnGestureListener
		{
			bool OnDown(MotionEvent e);

			bool OnSingleTapUp(MotionEvent e);

			bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);

			bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);

			void OnLongPress(MotionEvent e);

			void OnShowPress(MotionEvent e);
		}
	}

	public interface IMenuItem
	{
		int ItemId { get; }

		string TitleFormatted { get; }

		bool IsVisible { get; }

		IMenuItem SetVisible(bool visible);
	}

	public interface IMenu
	{
		IMenuItem FindItem(int id);
	}

	sealed class MenuItem : Java.Lang.Object, IMenuItem
	{
		public int ItemId { get; internal set; }

		public string TitleFormatted { get; internal set; }

		public bool IsVisible { get; private set; } = true;

		public IMenuItem SetVisible(bool visible)
		{
			IsVisible = visible;
			return this;
		}
	}

	sealed class Menu : Java.Lang.Object, IMenu
	{
		internal readonly List<MenuItem> Items = new List<MenuItem>();

		internal Menu(Context context)
		{
		}

		public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
	}

	public class MenuInflater : Java.Lang.Object
	{
		internal MenuInflater(Context context)
		{
		}

		public void Inflate(int menuRes, IMenu menu)
		{
			foreach (var item in ResourceTable.File("menu", menuRes).Descendants("item"))
			{
				var attrs = new XmlAttributeSet(item);
				((Menu)menu).Items.Add(new MenuItem { ItemId = ResourceTable.Id("id", attrs["id"].Substring(attrs["id"].IndexOf('/') + 1)), TitleFormatted = attrs["title"] });
				if (attrs["visible"] == "false")
					((Menu)menu).Items.Last().SetVisible(false);
			}
		}
	}
}

namespace Android
{
	/// <summary>The platform's own resources the app names.</summary>
	public static class Resource
	{
		public static class Id
		{
			public const int Home = 0x0102002c;
			public const int Text1 = 0x01020014;
		}

		public static class Layout
		{
			public const int SimpleSpinnerItem = 0x01090008;
			public const int SimpleSpinnerDropDownItem = 0x01090009;
		}
	}
}

namespace Android.Views.InputMethods
{
	public enum ShowFlags
	{
		Implicit = 1,
	}

	public sealed class InputMethodManager : Java.Lang.Object
	{
		public bool ShowSoftInput(View view, ShowFlags flags) => true;

		public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, int flags) => true;
	}
}
