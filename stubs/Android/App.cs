// Stands in for Android.App: the application, activities and their stack and lifecycle, services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public class Application : Context
	{
		internal static Assembly AppAssembly { get; private set; }

		internal static string PackageNameValue => AppAssembly.GetName().Name.ToLowerInvariant();

		internal static string Home { get; private set; }

		public static Context Context { get; private set; }

		internal static void Load(Assembly app)
		{
			AppAssembly = app;
			Home = System.Environment.GetEnvironmentVariable("LANTATIX_HOME") ?? System.IO.Directory.CreateTempSubdirectory("lantatix").FullName;
			Content.Res.ResourceTable.Load(app);
			Context = new Application();
		}

		internal static Java.IO.File Folder(string name) => new Java.IO.File(System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Home, name)).FullName);
	}

	public enum Result
	{
		Canceled = 0,
		FirstUser = 1,
		Ok = -1,
	}

	enum LifeState
	{
		Initialized,
		Created,
		Started,
		Resumed,
		Paused,
		Stopped,
		Destroyed,
	}

	public class Activity : Context
	{
		readonly List<(int requestCode, Result resultCode, Intent data)> results = new List<(int, Result, Intent)>();
		internal readonly List<Dialog> Dialogs = new List<Dialog>();
		internal LifeState State;
		internal Activity Caller;
		internal int RequestCode = -1;
		Result resultCode = Result.Canceled;
		Intent resultData;
		LayoutInflater inflater;

		public Intent Intent { get; set; }

		public string Title { get; set; }

		internal bool IsFinishing { get; private set; }

		public Window Window { get; } = new Window();

		public IWindowManager WindowManager { get; } = new WindowManager();

		/// <summary>The content view set by SetContentView.</summary>
		internal View Content { get; private set; }

		/// <summary>The options menu as last created, null until the activity has resumed once.</summary>
		internal Menu OptionsMenu { get; private set; }

		public LayoutInflater LayoutInflater => inflater ??= new LayoutInflater(this);

		public MenuInflater MenuInflater => new MenuInflater(this);

		public void SetContentView(int layoutResID) => SetContentView(LayoutInflater.Inflate(layoutResID, null));

		public void SetContentView(View view)
		{
			Content = view;
		}

		public View FindViewById(int id) => Content?.FindViewById(id);

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

		public void RunOnUiThread(Action action)
		{
			if (Looper.MainLooper.IsCurrent)
				action();
			else
				Looper.MainLooper.Post(action);
		}

		public void SetResult(Result resultCode) => SetResult(resultCode, null);

		public void SetResult(Result resultCode, Intent data)
		{
			this.resultCode = resultCode;
			resultData = data;
		}

		public void StartActivityForResult(Intent intent, int requestCode) => ActivityStack.Start(this, intent, requestCode);

		public void StartActivityForResult(Type type, int requestCode) => StartActivityForResult(new Intent(this, type), requestCode);

		public virtual void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			Looper.MainLooper.Post(() => ActivityStack.Destroy(this));
		}

		public virtual void OnBackPressed() => Finish();

		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Runtime.GeneratedEnum] Permission[] grantResults)
		{
		}

		protected internal virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected internal virtual void OnStart()
		{
		}

		protected internal virtual void OnResume()
		{
		}

		protected internal virtual void OnPause()
		{
		}

		protected internal virtual void OnStop()
		{
		}

		protected internal virtual void OnDestroy()
		{
		}

		protected internal virtual void OnNewIntent(Intent intent)
		{
		}

		protected internal virtual void OnSaveInstanceState(Bundle outState)
		{
		}

		protected internal virtual void OnActivityResult(int requestCode, [Runtime.GeneratedEnum] Result resultCode, Intent data)
		{
		}

		/// <summary>Lets the fragments follow the activity's state.</summary>
		internal virtual void DispatchState(LifeState state)
		{
		}

		/// <summary>Asks the activity (and its fragments) for the options menu.</summary>
		void CreateOptionsMenu()
		{
			var menu = new Menu(this);
			OnCreateOptionsMenu(menu);
			OptionsMenu = menu;
		}

		internal void Move(LifeState state)
		{
			switch (state)
			{
				case LifeState.Created:
					OnCreate(null);
					break;
				case LifeState.Started:
					OnStart();
					break;
				case LifeState.Resumed:
					foreach (var result in results.ToList())
						OnActivityResult(result.requestCode, result.resultCode, result.data);
					results.Clear();
					OnResume();
					if (OptionsMenu == null)
						Looper.MainLooper.Post(CreateOptionsMenu);
					break;
				case LifeState.Paused:
					OnPause();
					break;
				case LifeState.Stopped:
					OnStop();
					break;
				case LifeState.Destroyed:
					Dialogs.Clear();
					OnDestroy();
					break;
			}
			State = state;
			DispatchState(state);
		}

		internal void Finished()
		{
			if (Caller != null && RequestCode >= 0)
				Caller.results.Add((RequestCode, resultCode, resultData));
		}
	}

	/// <summary>The back stack of activities and the moves Android makes between them.</summary>
	static class ActivityStack
	{
		internal static readonly List<Activity> Activities = new List<Activity>();

		internal static Activity Top => Activities.LastOrDefault();

		internal static void Start(Context from, Intent intent, int requestCode) => Looper.MainLooper.Post(() => Launch(from as Activity, intent, requestCode));

		static void Launch(Activity caller, Intent intent, int requestCode)
		{
			var type = intent.Component?.Type;
			if (type == null)
			{
				// An intent without a component is only printed. Android would instead resolve it
				// to a matching activity, or throw ActivityNotFoundException when none matches.
				Host.Phone.Print("INTENT: " + intent.Action + " " + intent.Data);
				return;
			}
			var existing = Activities.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
			bool singleTop = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop);
			if (existing != null && intent.Flags.HasFlag(ActivityFlags.ClearTop))
			{
				foreach (var above in Activities.Skip(Activities.IndexOf(existing) + 1).ToList())
					Destroy(above);
				if (!singleTop)
					Destroy(existing);
			}
			var top = Top;
			if (top != null && singleTop && top.GetType() == type)
			{
				if (top.State == LifeState.Resumed)
					top.Move(LifeState.Paused);
				top.OnNewIntent(Delivered(intent));
				Show(top);
				return;
			}
			var activity = (Activity)Activator.CreateInstance(type);
			activity.Intent = Delivered(intent);
			activity.Caller = caller;
			activity.RequestCode = requestCode;
			activity.Title = Content.Res.ResourceTable.Resolve(type.GetCustomAttribute<ActivityAttribute>()?.Label);
			if (top?.State == LifeState.Resumed)
				top.Move(LifeState.Paused);
			Activities.Add(activity);
			activity.Move(LifeState.Created);
			if (!activity.IsFinishing)
				Show(activity);
			if (top != null && top.State == LifeState.Paused)
				top.Move(LifeState.Stopped);
		}

		/// <summary>The intent as the started activity gets it: a copy, its parcelables written and read back.</summary>
		static Intent Delivered(Intent intent)
		{
			var copy = new Intent(intent);
			foreach (var key in copy.Extras?.KeySet() ?? new string[0])
				copy.Put(key, Parcel.Copy(intent.Extras.values[key]));
			return copy;
		}

		static void Show(Activity activity)
		{
			if (activity.State == LifeState.Created || activity.State == LifeState.Stopped)
				activity.Move(LifeState.Started);
			activity.Move(LifeState.Resumed);
		}

		internal static void Destroy(Activity activity)
		{
			if (!Activities.Remove(activity))
				return;
			if (activity.State == LifeState.Resumed)
				activity.Move(LifeState.Paused);
			activity.Finished();
			var top = Top;
			if (top != null && top.State != LifeState.Resumed)
				Show(top);
			if (activity.State == LifeState.Started || activity.State == LifeState.Paused)
				activity.Move(LifeState.Stopped);
			activity.Move(LifeState.Destroyed);
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public Views.SoftInput WindowSoftInputMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions)
		{
		}

		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public string DataHost { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public bool Exported { get; set; }
	}

	public enum StartCommandResult
	{
		NotSticky = 2,
	}

	[Flags]
	public enum StartCommandFlags
	{
		Redelivery = 1,
	}

	public abstract class Service : Context
	{
		static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
		int lastStartId;

		internal static ComponentName Start(Context context, Intent intent)
		{
			Looper.MainLooper.Post(() =>
			{
				var service = Running(intent.Component.Type);
				service.started = true;
				// The flags are always 0 in this stub, so a redelivered start is never signalled.
				service.OnStartCommand(intent, 0, ++service.lastStartId);
			});
			return intent.Component;
		}

		static readonly List<(IServiceConnection connection, Service service)> bound = new List<(IServiceConnection, Service)>();

		internal static bool Bind(Context context, Intent intent, IServiceConnection connection)
		{
			Looper.MainLooper.Post(() =>
			{
				var service = Running(intent.Component.Type);
				bound.Add((connection, service));
				connection.OnServiceConnected(intent.Component, service.OnBind(intent));
			});
			return true;
		}

		internal static void Unbind(IServiceConnection connection) => Looper.MainLooper.Post(() =>
		{
			foreach (var (_, service) in bound.Where(b => b.connection == connection).ToList())
			{
				bound.Remove((connection, service));
				if (!bound.Any(b => b.service == service))
				{
					// OnUnbind gets null here, while Android passes the intent the client bound
					// with.
					service.OnUnbind(null);
					if (!service.started)
						service.StopSelf();
				}
			}
		});

		static Service Running(Type type)
		{
			if (!running.TryGetValue(type, out var service))
			{
				running[type] = service = (Service)Activator.CreateInstance(type, true);
				service.OnCreate();
			}
			return service;
		}

		bool started;

		public virtual void OnCreate()
		{
		}

		public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.NotSticky;

		public abstract IBinder OnBind(Intent intent);

		public virtual bool OnUnbind(Intent intent) => false;

		public virtual void OnDestroy()
		{
		}

		public void StopSelf() => Looper.MainLooper.Post(() =>
		{
			if (running.Remove(GetType()))
				OnDestroy();
		});
	}

	public abstract class IntentService : Service
	{
		readonly object gate = new object();
		int pending;

		protected IntentService(string name)
		{
		}

		public override IBinder OnBind(Intent intent) => null;

		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			lock (gate)
				pending++;
			Host.Phone.RunInBackground(() =>
			{
				lock (gate)
				{
					OnHandleIntent(intent);
					if (--pending == 0)
						StopSelf();
				}
			});
			return StartCommandResult.NotSticky;
		}

		protected abstract void OnHandleIntent(Intent intent);
	}
}
