// Stands in for the phone itself: the host API that starts the app, reads its screen and acts on it as its user does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Host
{
	/// <summary>
	/// Every action runs on the UI thread and returns once the app is idle again. Views are named by
	/// id name, by "text" in quotes, or by class name, with #n for the nth match (from 0).
	/// </summary>
	public static partial class Phone
	{
		static readonly List<Exception> crashes = new List<Exception>();
		static int background;

		/// <summary>Lines the phone showed outside the screen (toasts, pages loaded, crashes), oldest first.</summary>
		public static List<string> Printed { get; } = new List<string>();

		public static void Print(string line)
		{
			lock (Printed)
				Printed.Add(line);
			Console.WriteLine(line);
		}

		/// <summary>Runs work off the UI thread, counted until it ends so WaitIdle waits for it.</summary>
		internal static void RunInBackground(Action work)
		{
			Interlocked.Increment(ref background);
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try { work(); }
				finally { Interlocked.Decrement(ref background); }
			});
		}

		/// <summary>Loads the app and starts the activity marked MainLauncher, as tapping its icon does.</summary>
		public static void Launch(Assembly app)
		{
			Looper.Crashed += e =>
			{
				lock (crashes)
					crashes.Add(e);
				Print("CRASH: " + e);
			};
			Application.Load(app);
			var main = app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			Run(() => Application.Context.StartActivity(main));
		}

		/// <summary>Starts a registered activity by its class name, as Android can, with whole-number extras given as NAME=VALUE.</summary>
		public static void Start(string activity, params string[] extras) => Run(() =>
		{
			var intent = new Intent(Application.Context, Application.AppAssembly.GetTypes().Single(t => t.Name == activity && typeof(Activity).IsAssignableFrom(t)));
			foreach (var extra in extras)
				intent.PutExtra(extra.Split('=')[0], int.Parse(extra.Split('=')[1]));
			Application.Context.StartActivity(intent);
		});

		public static Activity Current => ActivityStack.Top;

		/// <summary>Runs the action on the UI thread, then waits until the app is idle; a crash meanwhile is thrown here.</summary>
		public static void Run(Action action)
		{
			lock (crashes)
				crashes.Clear();
			Looper.MainLooper.Run(action);
			WaitIdle();
			lock (crashes)
				if (crashes.Count > 0)
					throw new AggregateException(crashes);
		}

		/// <summary>Waits until the UI thread has nothing due soon and no background work runs, for at most ten seconds.</summary>
		public static void WaitIdle()
		{
			var deadline = Environment.TickCount64 + 10000;
			for (int quiet = 0; quiet < 3 && Environment.TickCount64 < deadline; )
			{
				Thread.Sleep(30);
				quiet = Looper.MainLooper.IsIdle(500) && background == 0 && ThreadPool.PendingWorkItemCount == 0 ? quiet + 1 : 0;
			}
		}

		public static void Wait(int milliseconds)
		{
			Thread.Sleep(milliseconds);
			Run(() => { });
		}

		/// <summary>The views the user can touch now: the top dialog's if one shows, else the activity's, visible ones only, in screen order.</summary>
		static IEnumerable<View> Touchable()
		{
			var dialog = Current?.Dialogs.LastOrDefault();
			var roots = dialog != null ? dialog.Views : new[] { Current?.Content }.Where(v => v != null);
			return roots.SelectMany(Visible);
		}

		static IEnumerable<View> Visible(View view) => view.Visibility != ViewStates.Visible ? Enumerable.Empty<View>() : new[] { view }.Concat(view.ShownChildren.SelectMany(Visible));

		/// <summary>Finds a view by id name, "text" or class name, with #n for the nth.</summary>
		public static View Find(string name)
		{
			int index = 0;
			var hash = name.LastIndexOf('#');
			if (hash > 0 && int.TryParse(name.Substring(hash + 1), out index))
				name = name.Substring(0, hash);
			Func<View, bool> match;
			if (name.Length > 1 && name.StartsWith("\"") && name.EndsWith("\""))
			{
				var text = name.Trim('"');
				match = v => (v as TextView)?.Text == text;
			}
			else
			{
				var id = ResourceTable.Id("id", name);
				match = v => id != 0 ? v.Id == id : v.GetType().Name == name;
			}
			return Touchable().Where(match).ElementAtOrDefault(index) ?? throw new InvalidOperationException("no view " + name + (index > 0 ? "#" + index : "") + " on the screen");
		}

		/// <summary>Taps a view: the touch goes to it or to the nearest enclosing view that listens, as a finger's would.</summary>
		public static void Tap(string name) => Run(() =>
		{
			for (View view = Find(name); view != null; view = view.Parent as View)
			{
				if (view.Parent is AdapterView list)
				{
					list.ClickItem(list.PositionOf(view));
					return;
				}
				if (view.IsClickable || view.HasTouch)
				{
					if (!view.Enabled)
						return;
					if (view.IsClickable)
						view.PerformClick();
					else if (view.PerformTouch(MotionEventActions.Down))
						view.PerformTouch(MotionEventActions.Up);
					return;
				}
			}
			throw new InvalidOperationException(name + " does not react to a tap");
		});

		/// <summary>Types text into a text field, or enters a value into a picker.</summary>
		public static void Type(string name, string text) => Run(() => Find(name).Enter(text));

		/// <summary>Ticks or unticks a check box, switch or radio button.</summary>
		public static void Check(string name) => Run(() =>
		{
			var view = (CompoundButton)Find(name);
			if (view.Enabled)
				view.PerformClick();
		});

		/// <summary>Picks position n: a spinner's item, a pager's page, a list's row.</summary>
		public static void Select(string name, int position) => Run(() =>
		{
			var view = Find(name);
			if (view is AndroidX.ViewPager.Widget.ViewPager)
				view.Enter(position.ToString());
			else if (view is AdapterView list)
				list.ClickItem(position);
			else
			{
				var row = view.ShownChildren.ElementAt(position);
				(row.IsClickable ? row : row.Find(v => v.IsClickable)).PerformClick();
			}
		});

		/// <summary>Drags a seek bar's thumb to the value and lets go.</summary>
		public static void Seek(string name, int value) => Run(() => ((SeekBar)Find(name)).Drag(value));

		/// <summary>Picks an options menu item by id name or title; "home" is the toolbar's up button.</summary>
		public static void Menu(string name) => Run(() =>
		{
			var activity = Current;
			IMenuItem item = name == "home"
				? new Android.Views.MenuItem { ItemId = Android.Resource.Id.Home }
				: activity.OptionsMenu?.Items.FirstOrDefault(i => i.IsVisible && (i.ItemId == ResourceTable.Id("id", name) || i.TitleFormatted == name))
					?? throw new InvalidOperationException("no menu item " + name);
			if (!activity.OnOptionsItemSelected(item))
				Print("(menu item " + name + " not handled)");
		});

		/// <summary>The back key: closes the top dialog, else goes back in the activity.</summary>
		public static void Back() => Run(() =>
		{
			var dialog = Current?.Dialogs.LastOrDefault();
			if (dialog != null)
				dialog.Cancel();
			else
				Current?.OnBackPressed();
		});

		/// <summary>Presses the top dialog's positive, negative or neutral button, or picks its item n.</summary>
		public static void Dialog(string which) => Run(() =>
		{
			if (!(Current?.Dialogs.LastOrDefault()?.Press(which) ?? false))
				throw new InvalidOperationException("no dialog button or item " + which);
		});

		/// <summary>What the screen shows: the activity and its title, its visible views with id, class and state, its menu, and the dialogs over it.</summary>
		public static string Screen()
		{
			var text = new StringBuilder();
			Looper.MainLooper.Run(() =>
			{
				var activity = Current;
				if (activity == null)
				{
					text.AppendLine("(no activity: the app is closed)");
					return;
				}
				text.AppendLine("== " + activity.GetType().Name + ": " + ((activity as AndroidX.AppCompat.App.AppCompatActivity)?.SupportActionBar?.Title ?? activity.Title));
				if (activity.Content != null)
					Describe(activity.Content, text, 1);
				var items = activity.OptionsMenu?.Items.Where(i => i.IsVisible).Select(i => ResourceTable.Name(i.ItemId).name + " \"" + i.TitleFormatted + "\"");
				if (items?.Any() == true)
					text.AppendLine("  menu: " + string.Join(", ", items));
				foreach (var dialog in activity.Dialogs)
				{
					text.AppendLine("  -- dialog" + (dialog.Title != null ? ": " + dialog.Title : ""));
					foreach (var view in dialog.Views)
						Describe(view, text, 2);
				}
			});
			return text.ToString();
		}

		static void Describe(View view, StringBuilder text, int depth)
		{
			if (view.Visibility != ViewStates.Visible)
				return;
			var shown = view.Shown;
			var named = view.Id > 0 && ResourceTable.Id("id", ResourceTable.Name(view.Id).name) == view.Id;
			if (named || shown != null)
			{
				text.Append(' ', depth * 2).Append(named ? ResourceTable.Name(view.Id).name + " " : "").Append(view.GetType().Name);
				text.AppendLine((shown != null ? " " + shown : "") + (view.Enabled ? "" : " (disabled)") + (view.BackgroundResource != 0 ? " [" + ResourceTable.Name(view.BackgroundResource).name + "]" : ""));
				depth++;
			}
			var all = view.Children.ToList();
			foreach (var child in view.ShownChildren)
			{
				if (view is AdapterView || view is AndroidX.RecyclerView.Widget.RecyclerView)
					text.Append(' ', depth * 2).AppendLine("[" + all.IndexOf(child) + "]");
				Describe(child, text, view is AdapterView || view is AndroidX.RecyclerView.Widget.RecyclerView ? depth + 1 : depth);
			}
		}
	}
}
