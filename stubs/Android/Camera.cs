// Stands in for the phone's camera and Play Services Vision: a camera source that hands the frames it sees to its detector, and a barcode detector that reads the codes in them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Android.Content;
using Android.Gms.Vision;
using Android.OS;
using Android.Util;

namespace Android.Gms.Vision
{
	public enum CameraFacing
	{
		Back = 0,
		Front = 1,
	}

	/// <summary>
	/// Once started into a surface it owns the camera: every frame the camera takes goes to its
	/// detector, on the UI thread (the stand-in's one thread for work the host does for the app).
	/// </summary>
	public sealed class CameraSource : Java.Lang.Object
	{
		internal static CameraSource Running { get; private set; }

		readonly Detector detector;

		CameraSource(Detector detector)
		{
			this.detector = detector;
		}

		public CameraSource Start(Views.ISurfaceHolder surfaceHolder)
		{
			Running = this;
			return this;
		}

		internal void Deliver(Frame frame) => detector.ReceiveFrame(frame);

		public sealed class Builder : Java.Lang.Object
		{
			readonly Detector detector;

			public Builder(Context context, Detector detector)
			{
				this.detector = detector;
			}

			public Builder SetFacing(CameraFacing facing) => this;

			public Builder SetAutoFocusEnabled(bool autoFocusEnabled) => this;

			public Builder SetRequestedFps(float fps) => this;

			public Builder SetRequestedPreviewSize(int width, int height) => this;

			public CameraSource Build() => new CameraSource(detector);
		}
	}

	/// <summary>Finds items in a frame; each frame's items go to the processor.</summary>
	public abstract class Detector : Java.Lang.Object
	{
		IProcessor processor;

		public abstract SparseArray Detect(Frame frame);

		public virtual bool IsOperational => true;

		public virtual bool SetFocus(int id) => false;

		public virtual void Release()
		{
		}

		public void SetProcessor(IProcessor processor) => this.processor = processor;

		internal void ReceiveFrame(Frame frame)
		{
			var items = Detect(frame);
			processor?.ReceiveDetections(new Detections(items));
		}

		public interface IProcessor
		{
			void ReceiveDetections(Detections detections);

			void Release();
		}

		public sealed class Detections : Java.Lang.Object
		{
			internal Detections(SparseArray detectedItems)
			{
				DetectedItems = detectedItems;
			}

			public SparseArray DetectedItems { get; }
		}
	}

	/// <summary>A camera image: one byte of brightness per pixel, row by row.</summary>
	public sealed class Frame : Java.Lang.Object
	{
		readonly Metadata metadata;

		Frame(Java.Nio.ByteBuffer data, int width, int height)
		{
			GrayscaleImageData = data;
			metadata = new Metadata { Width = width, Height = height };
		}

		public Java.Nio.ByteBuffer GrayscaleImageData { get; }

		public Metadata GetMetadata() => metadata;

		public sealed class Metadata : Java.Lang.Object
		{
			public int Width { get; internal set; }

			public int Height { get; internal set; }
		}

		public sealed class Builder : Java.Lang.Object
		{
			Frame frame;

			public Builder SetImageData(Java.Nio.ByteBuffer data, int width, int height, int format)
			{
				frame = new Frame(data, width, height);
				return this;
			}

			public Frame Build() => frame;
		}
	}
}

namespace Android.Gms.Vision.Barcodes
{
	[Flags]
	public enum BarcodeFormat
	{
		QrCode = 256,
	}

	public sealed class Barcode : Java.Lang.Object
	{
		internal Barcode(string rawValue)
		{
			RawValue = rawValue;
		}

		public string RawValue { get; }
	}

	/// <summary>
	/// Reads a printed code: a light quiet zone, then the code's bytes, dark on light, in the first
	/// row. A code in inverted colours is not read, as a camera's detector reads none.
	/// </summary>
	public sealed class BarcodeDetector : Detector
	{
		internal const byte QuietZone = 0xff;

		BarcodeDetector()
		{
		}

		public override SparseArray Detect(Frame frame)
		{
			var found = new SparseArray();
			var row = frame.GrayscaleImageData.Read(frame.GetMetadata().Width);
			if (row.Length > 1 && row[0] == QuietZone)
				found.Append(0, new Barcode(Encoding.UTF8.GetString(row, 1, row.Length - 1)));
			return found;
		}

		public sealed class Builder : Java.Lang.Object
		{
			public Builder(Context context)
			{
			}

			public Builder SetBarcodeFormats(BarcodeFormat format) => this;

			public BarcodeDetector Build() => new BarcodeDetector();
		}
	}
}

namespace Android.Graphics
{
	public enum ImageFormatType
	{
		Nv21 = 17,
	}
}

namespace Android.Util
{
	public class SparseArray : Java.Lang.Object
	{
		readonly SortedList<int, Java.Lang.Object> items = new SortedList<int, Java.Lang.Object>();

		public int Size() => items.Count;

		public Java.Lang.Object ValueAt(int index) => items.Values[index];

		public void Append(int key, Java.Lang.Object value) => items[key] = value;
	}
}

namespace Android.Views
{
	public interface ISurfaceHolder
	{
	}

	/// <summary>A surface a camera draws into; nothing is drawn here.</summary>
	public class SurfaceView : View, ISurfaceHolder
	{
		public SurfaceView(Context context) : base(context)
		{
		}

		public ISurfaceHolder Holder => this;
	}
}

namespace Java.Nio
{
	/// <summary>A direct buffer: native memory with a position and a limit.</summary>
	public sealed class ByteBuffer : Java.Lang.Object, IDisposable
	{
		readonly int capacity;
		IntPtr address;
		int position, limit;

		ByteBuffer(int capacity)
		{
			this.capacity = limit = capacity;
			address = Marshal.AllocHGlobal(Math.Max(capacity, 1));
		}

		~ByteBuffer() => Dispose();

		public static ByteBuffer AllocateDirect(int capacity) => new ByteBuffer(capacity);

		internal static ByteBuffer Wrap(byte[] bytes)
		{
			var buffer = new ByteBuffer(bytes.Length);
			Marshal.Copy(bytes, 0, buffer.address, bytes.Length);
			return buffer;
		}

		public int Limit() => limit;

		public ByteBuffer Rewind()
		{
			position = 0;
			return this;
		}

		public ByteBuffer Clear()
		{
			position = 0;
			limit = capacity;
			return this;
		}

		/// <summary>Copies the source's remaining bytes here, moving both positions on.</summary>
		public ByteBuffer Put(ByteBuffer source)
		{
			var count = source.limit - source.position;
			if (count > limit - position)
				throw new InvalidOperationException("buffer overflow");
			var bytes = new byte[count];
			Marshal.Copy(source.address + source.position, bytes, 0, count);
			Marshal.Copy(bytes, 0, address + position, count);
			source.position += count;
			position += count;
			return this;
		}

		public IntPtr GetDirectBufferAddress() => address;

		/// <summary>The first bytes up to the limit, at most count of them.</summary>
		internal byte[] Read(int count)
		{
			var bytes = new byte[Math.Min(count, limit)];
			Marshal.Copy(address, bytes, 0, bytes.Length);
			return bytes;
		}

		public void Dispose()
		{
			if (address == IntPtr.Zero)
				return;
			Marshal.FreeHGlobal(address);
			address = IntPtr.Zero;
			GC.SuppressFinalize(this);
		}
	}
}

namespace Host
{
	public static partial class Phone
	{
		const int FramesPerSecond = 15;

		/// <summary>
		/// Holds a printed code with the text before the camera for a second, as `barcode TEXT`:
		/// the app's running camera source takes a frame of it every 1/15 s.
		/// </summary>
		public static void ShowBarcode(string text) => Run(() =>
		{
			var camera = CameraSource.Running ?? throw new InvalidOperationException("the camera is off");
			var pixels = new[] { Android.Gms.Vision.Barcodes.BarcodeDetector.QuietZone }.Concat(Encoding.UTF8.GetBytes(text)).ToArray();
			for (int i = 0; i < FramesPerSecond; i++)
				Looper.MainLooper.Post(() =>
				{
					using (var image = Java.Nio.ByteBuffer.Wrap(pixels))
						camera.Deliver(new Frame.Builder().SetImageData(image, pixels.Length, 1, 0).Build());
				}, i * 1000 / FramesPerSecond);
		});
	}
}
