// Stands in for Android.Content: Context (files, resources, activities, services), Intent and the package manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string LayoutInflaterService = "layout_inflater";
		public const string InputMethodService = "input_method";
		public const string NotificationService = "notification";
		public const string BluetoothService = "bluetooth";

		public virtual Resources Resources => Resources.Instance;

		public string PackageName => Application.PackageNameValue;

		public PackageManager PackageManager { get; } = new PackageManager();

		public Java.IO.File FilesDir => Application.Folder("files");

		public Java.IO.File CacheDir => Application.Folder("cache");

		public AssetManager Assets { get; } = new AssetManager();

		public Looper MainLooper => Looper.MainLooper;

		/// <summary>
		/// Ignores the theme id, unlike Android's Context.setTheme, which applies that theme to the
		/// context.
		/// </summary>
		public virtual void SetTheme(int resid)
		{
		}

		public string GetString(int resId) => Resources.GetString(resId);

		public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);

		public virtual void StartActivity(Intent intent) => ActivityStack.Start(this, intent, -1);

		public void StartActivity(Type type) => StartActivity(new Intent(this, type));

		public virtual ComponentName StartService(Intent intent) => Service.Start(this, intent);

		public virtual Java.Lang.Object GetSystemService(string name) => name switch
		{
			LayoutInflaterService => LayoutInflater.From(this),
			InputMethodService => new Views.InputMethods.InputMethodManager(),
			NotificationService => new NotificationManager(),
			BluetoothService => new Bluetooth.BluetoothManager(),
			_ => null,
		};

		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (BroadcastReceiver.Registered)
				BroadcastReceiver.Registered.Add((this, receiver, filter));
			// Always returns null. Android returns the latest sticky broadcast that the filter
			// matches, if there is one.
			return null;
		}

		public void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (BroadcastReceiver.Registered)
				BroadcastReceiver.Registered.RemoveAll(r => r.receiver == receiver);
		}

		/// <summary>May be sent from any thread; each receiver still registered gets it on the UI thread.</summary>
		public void SendBroadcast(Intent intent)
		{
			lock (BroadcastReceiver.Registered)
				foreach (var registration in BroadcastReceiver.Registered.Where(r => r.filter.Actions.Contains(intent.Action)).ToList())
					Looper.MainLooper.Post(() =>
					{
						bool registered;
						lock (BroadcastReceiver.Registered)
							registered = BroadcastReceiver.Registered.Contains(registration);
						if (registered)
							registration.receiver.OnReceive(registration.context, intent);
					});
		}

		public bool BindService(Intent service, IServiceConnection connection, Bind flags) => Service.Bind(this, service, connection);

		public void UnbindService(IServiceConnection connection) => Service.Unbind(connection);

		public TypedArray ObtainStyledAttributes(Util.IAttributeSet set, int[] attrs) => new TypedArray(this, set, attrs);
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		internal static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> Registered = new List<(Context, BroadcastReceiver, IntentFilter)>();

		public abstract void OnReceive(Context context, Intent intent);
	}

	public class IntentFilter : Java.Lang.Object
	{
		internal readonly List<string> Actions = new List<string>();

		public IntentFilter()
		{
		}

		public IntentFilter(string action)
		{
			AddAction(action);
		}

		public void AddAction(string action) => Actions.Add(action);
	}

	public interface IServiceConnection
	{
		void OnServiceConnected(ComponentName name, IBinder service);

		void OnServiceDisconnected(ComponentName name);
	}

	[Flags]
	public enum Bind
	{
		AutoCreate = 1,
	}

	public sealed class ComponentName : Java.Lang.Object
	{
		/// <summary>
		/// The context is not kept, whereas Android's ComponentName records the context's package
		/// name alongside the class.
		/// </summary>
		public ComponentName(Context context, Type type)
		{
			Type = type;
		}

		internal Type Type { get; }
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
		public const string ExtraText = "android.intent.extra.TEXT";

		Bundle extras;

		public Intent()
		{
		}

		public Intent(string action)
		{
			Action = action;
		}

		public Intent(string action, Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public Intent(Context packageContext, Type type)
		{
			Component = new ComponentName(packageContext, type);
		}

		public Intent(Intent other)
		{
			Action = other.Action;
			Component = other.Component;
			Data = other.Data;
			Type = other.Type;
			Flags = other.Flags;
			if (other.extras != null)
				extras = new Bundle(other.extras);
		}

		public string Action { get; set; }

		internal ComponentName Component { get; set; }

		public Net.Uri Data { get; set; }

		public string Type { get; set; }

		public ActivityFlags Flags { get; set; }

		public Bundle Extras => extras == null ? null : new Bundle(extras);

		Bundle Values => extras ??= new Bundle();

		public Intent SetFlags(ActivityFlags flags)
		{
			Flags = flags;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		public Intent SetDataAndType(Net.Uri data, string type)
		{
			Data = data;
			Type = type;
			return this;
		}

		public Intent SetType(string type)
		{
			Type = type;
			return this;
		}

		/// <summary>
		/// Gives only the explicit component, so an intent built from an action alone resolves to
		/// null here. Android also resolves implicit intents against the installed activities.
		/// </summary>
		public ComponentName ResolveActivity(PackageManager packageManager) => Component;

		/// <summary>
		/// Returns the target itself and drops the title. Android wraps the target in a new chooser
		/// intent.
		/// </summary>
		public static Intent CreateChooser(Intent target, string title) => target;

		internal Intent Put(string name, object value)
		{
			Values.values[name] = value;
			return this;
		}

		public Intent PutExtra(string name, string value) => Put(name, value);

		public Intent PutExtra(string name, int value) => Put(name, value);

		public Intent PutExtra(string name, long value) => Put(name, value);

		public Intent PutExtra(string name, bool value) => Put(name, value);

		public Intent PutExtra(string name, byte[] value) => Put(name, value);

		public Intent PutExtra(string name, Bundle value) => Put(name, value);

		public Intent PutExtra(string name, IParcelable value) => Put(name, value);

		public Intent PutExtra(string name, Java.IO.ISerializable value) => Put(name, value);

		T Get<T>(string name, T defaultValue) => extras != null && extras.values.TryGetValue(name, out var value) && value is T typed ? typed : defaultValue;

		public string GetStringExtra(string name) => Get<string>(name, null);

		public int GetIntExtra(string name, int defaultValue) => Get(name, defaultValue);

		public bool GetBooleanExtra(string name, bool defaultValue) => Get(name, defaultValue);

		public byte[] GetByteArrayExtra(string name) => Get<byte[]>(name, null);

		public Java.Lang.Object GetParcelableExtra(string name) => Get<Java.Lang.Object>(name, null);

		public Java.IO.ISerializable GetSerializableExtra(string name) => Get<Java.IO.ISerializable>(name, null);
	}

	[Flags]
	public enum ActivityFlags
	{
		NoHistory = 0x40000000,
		SingleTop = 0x20000000,
		NewTask = 0x10000000,
		ClearTop = 0x04000000,
		ClearTask = 0x00008000,
	}
}

namespace Java.IO
{
	public interface ISerializable
	{
	}

	public class File : Java.Lang.Object
	{
		public File(string path)
		{
			AbsolutePath = System.IO.Path.GetFullPath(path);
		}

		public string AbsolutePath { get; }

		public string Path => AbsolutePath;
	}
}

namespace Android.Content.PM
{
	public class PackageManager : Java.Lang.Object
	{
		public const string FeatureNfc = "android.hardware.nfc";
		public const string FeatureBluetoothLe = "android.hardware.bluetooth_le";

		/// <summary>
		/// Reports every feature as present, NFC and Bluetooth LE included. Android's
		/// PackageManager answers for the device's actual hardware.
		/// </summary>
		public bool HasSystemFeature(string name) => true;

		/// <summary>
		/// Ignores the package name and flags and always describes this app, from its assembly
		/// metadata. Android throws NameNotFoundException for a package that is not installed.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			var metadata = Application.AppAssembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value);
			return new PackageInfo { VersionName = metadata["ApplicationDisplayVersion"], VersionCode = int.Parse(metadata["ApplicationVersion"]) };
		}
	}

	public sealed class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; internal set; }

		public int VersionCode { get; internal set; }
	}

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1,
	}

	public enum LaunchMode
	{
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2,
		SingleInstance = 3,
	}

	public enum Permission
	{
		Denied = -1,
		Granted = 0,
	}
}

namespace Android.Content.Res
{
	public sealed class AssetManager : Java.Lang.Object
	{
		public string[] List(string path) => ResourceTable.Names("Assets/" + path + "/");

		public Stream Open(string fileName) => ResourceTable.Open("Assets/" + fileName) ?? throw new Java.IO.FileNotFoundException(fileName);
	}
}

namespace Java.IO
{
	public class IOException : Exception
	{
		public IOException(string message) : base(message)
		{
		}
	}

	public sealed class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message)
		{
		}
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public const string ActionNfcSettings = "android.settings.NFC_SETTINGS";
		public const string ActionWirelessSettings = "android.settings.WIRELESS_SETTINGS";
	}
}
