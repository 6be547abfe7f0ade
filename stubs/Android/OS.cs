// Stands in for Android.OS: the main looper (one UI thread with its SynchronizationContext), Handler, Bundle, Build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Android.OS
{
	public sealed class Looper : Java.Lang.Object
	{
		readonly SortedDictionary<(long due, long seq), Action> queue = new SortedDictionary<(long, long), Action>();
		readonly System.Threading.Thread thread;
		long sequence;
		bool running;

		Looper()
		{
			thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "main" };
			thread.Start();
		}

		public static Looper MainLooper { get; } = new Looper();

		internal bool IsCurrent => System.Threading.Thread.CurrentThread == thread;

		/// <summary>Raised on the UI thread with an exception the app left unhandled there.</summary>
		internal static event Action<Exception> Crashed;

		static long Now => Environment.TickCount64;

		internal void Post(Action action, long delayMillis = 0)
		{
			lock (queue)
			{
				queue.Add((Now + Math.Max(0, delayMillis), sequence++), action);
				Monitor.PulseAll(queue);
			}
		}

		/// <summary>True when nothing runs on the UI thread and nothing is due within the horizon.</summary>
		internal bool IsIdle(long horizonMillis)
		{
			lock (queue)
			{
				if (running)
					return false;
				foreach (var key in queue.Keys)
					return key.due > Now + horizonMillis;
				return true;
			}
		}

		void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
			while (true)
			{
				Action action;
				lock (queue)
				{
					running = false;
					while (true)
					{
						long wait = -1;
						foreach (var key in queue.Keys)
						{
							wait = Math.Max(0, key.due - Now);
							break;
						}
						if (wait == 0)
							break;
						Monitor.Wait(queue, (int)Math.Min(wait, int.MaxValue));
					}
					using (var first = queue.GetEnumerator())
					{
						first.MoveNext();
						action = first.Current.Value;
						queue.Remove(first.Current.Key);
					}
					running = true;
				}
				try
				{
					action();
				}
				catch (Exception e)
				{
					// The loop goes on after the exception is reported, whereas on Android an
					// exception left unhandled on the main thread ends the app.
					Crashed?.Invoke(e);
				}
			}
		}

		sealed class LooperSynchronizationContext : SynchronizationContext
		{
			readonly Looper looper;

			public LooperSynchronizationContext(Looper looper)
			{
				this.looper = looper;
			}

			public override void Post(SendOrPostCallback callback, object state) => looper.Post(() => callback(state));

			public override void Send(SendOrPostCallback callback, object state)
			{
				if (looper.IsCurrent)
					callback(state);
				else
					looper.Run(() => callback(state));
			}

			public override SynchronizationContext CreateCopy() => this;
		}

		/// <summary>Runs the action on the UI thread and waits for it; its exception is thrown here.</summary>
		internal void Run(Action action)
		{
			if (IsCurrent)
			{
				action();
				return;
			}
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try { action(); }
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null)
				throw new AggregateException(error);
		}
	}

	public class Handler : Java.Lang.Object
	{
		readonly Looper looper;
		/// <summary>
		/// This counter is raised to drop waiting callbacks. RemoveCallbacksAndMessages ignores its
		/// token, so every callback this handler posted that is still waiting is dropped. On
		/// Android, a non-null token removes only the callbacks posted with that token.
		/// </summary>
		int generation;

		public Handler() : this(Looper.MainLooper)
		{
		}

		public Handler(Looper looper)
		{
			this.looper = looper;
		}

		public bool Post(Action action) => PostDelayed(action, 0);

		public bool PostDelayed(Action action, long delayMillis)
		{
			int posted = generation;
			looper.Post(() => { if (posted == generation) action(); }, delayMillis);
			return true;
		}

		/// <summary>What this handler posted and is still waiting does not run.</summary>
		public void RemoveCallbacksAndMessages(Java.Lang.Object token) => generation++;

	}

	public sealed class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public Bundle()
		{
		}

		public Bundle(Bundle other)
		{
			PutAll(other);
		}

		public void PutAll(Bundle other)
		{
			foreach (var entry in other.values)
				values[entry.Key] = entry.Value;
		}

		T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;

		public bool ContainsKey(string key) => values.ContainsKey(key);

		public ICollection<string> KeySet() => values.Keys;

		public void Remove(string key) => values.Remove(key);

		public void PutString(string key, string value) => values[key] = value;

		public string GetString(string key) => Get<string>(key, null);

		public string GetString(string key, string defaultValue) => Get(key, defaultValue);

		public void PutInt(string key, int value) => values[key] = value;

		public int GetInt(string key) => Get(key, 0);

		public int GetInt(string key, int defaultValue) => Get(key, defaultValue);

		public void PutLong(string key, long value) => values[key] = value;

		public long GetLong(string key) => Get(key, 0L);

		public long GetLong(string key, long defaultValue) => Get(key, defaultValue);

		public void PutBoolean(string key, bool value) => values[key] = value;

		public bool GetBoolean(string key) => Get(key, false);

		public bool GetBoolean(string key, bool defaultValue) => Get(key, defaultValue);

		public void PutByteArray(string key, byte[] value) => values[key] = value;

		public byte[] GetByteArray(string key) => values.TryGetValue(key, out var value) ? value as byte[] : null;

		public Java.Lang.Object GetParcelable(string key) => values.TryGetValue(key, out var value) ? value as Java.Lang.Object : null;
	}

	public interface IParcelable
	{
		int DescribeContents();

		void WriteToParcel(Parcel dest, ParcelableWriteFlags flags);
	}

	public interface IParcelableCreator
	{
		Java.Lang.Object CreateFromParcel(Parcel source);

		Java.Lang.Object[] NewArray(int size);
	}

	[Flags]
	public enum ParcelableWriteFlags
	{
		None = 0,
	}

	/// <summary>Values written in order and read back in the same order, as objects cross between activities.</summary>
	public sealed class Parcel : Java.Lang.Object
	{
		/// <summary>
		/// Values are kept as objects, not bytes, so reading a different type than was written
		/// throws InvalidCastException here, whereas Android's Parcel reads the raw bytes as the
		/// requested type.
		/// </summary>
		readonly Queue<object> values = new Queue<object>();

		/// <summary>Writes the parcelable and makes a new one from what was written, with its type's CREATOR.</summary>
		internal static object Copy(object value)
		{
			if (!(value is IParcelable parcelable))
				return value;
			var parcel = new Parcel();
			parcelable.WriteToParcel(parcel, ParcelableWriteFlags.None);
			var creator = value.GetType().GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
				.First(m => m.IsDefined(typeof(Java.Interop.ExportFieldAttribute), false));
			return ((IParcelableCreator)creator.Invoke(null, null)).CreateFromParcel(parcel);
		}

		public void WriteInt(int value) => values.Enqueue(value);

		public void WriteLong(long value) => values.Enqueue(value);

		public void WriteString(string value) => values.Enqueue(value);

		public void WriteByteArray(byte[] value) => values.Enqueue(value?.Clone());

		public int ReadInt() => (int)values.Dequeue();

		public long ReadLong() => (long)values.Dequeue();

		public string ReadString() => (string)values.Dequeue();

		public void ReadByteArray(byte[] value) => ((byte[])values.Dequeue()).CopyTo(value, 0);
	}

	public interface IBinder
	{
	}

	public class Binder : Java.Lang.Object, IBinder
	{
	}

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>
			/// This is fixed at 29 here, whatever the device, whereas on Android it is the running
			/// device's own API level.
			/// </summary>
			public const BuildVersionCodes SdkInt = (BuildVersionCodes)29;
		}
	}

	public enum BuildVersionCodes
	{
		JellyBean = 16,
		JellyBeanMr2 = 18,
	}
}
