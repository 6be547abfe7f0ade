// Stands in for Play Services Vision and the phone's camera: a camera source passing the frames it takes to its detector, and the QR code detector.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Android.Content;
using Android.Util;

namespace Android.Gms.Vision
{
	public enum CameraFacing
	{
		Back = 0,
	}

	/// <summary>A grayscale picture; a QR code shows in one as a dark pixel (its finder pattern) followed by the code's text.</summary>
	public sealed class Frame : Java.Lang.Object
	{
		Metadata metadata;

		Frame()
		{
		}

		public Java.Nio.ByteBuffer GrayscaleImageData { get; private set; }

		public Metadata GetMetadata() => metadata;

		public sealed class Metadata : Java.Lang.Object
		{
			internal Metadata(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; }

			public int Height { get; }
		}

		public sealed class Builder : Java.Lang.Object
		{
			readonly Frame frame = new Frame();

			public Builder SetImageData(Java.Nio.ByteBuffer data, int width, int height, int format)
			{
				frame.GrayscaleImageData = data;
				frame.metadata = new Metadata(width, height);
				return this;
			}

			public Frame Build() => frame;
		}
	}

	/// <summary>Finds items in frames and hands each frame's findings to its processor.</summary>
	public abstract class Detector : Java.Lang.Object
	{
		IProcessor processor;

		public abstract SparseArray Detect(Frame frame);

		public virtual bool IsOperational => true;

		/// <summary>No item is tracked across frames here, so there is none to focus on.</summary>
		public virtual bool SetFocus(int id) => false;

		public virtual void Release()
		{
		}

		public void SetProcessor(IProcessor processor) => this.processor = processor;

		internal void ReceiveFrame(Frame frame) => processor?.ReceiveDetections(new Detections(Detect(frame)));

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

	/// <summary>The back camera: once started it takes the requested frames a second, on its own thread, whenever something is held in front of it.</summary>
	public sealed class CameraSource : Java.Lang.Object
	{
		static readonly List<CameraSource> started = new List<CameraSource>();

		readonly Detector detector;
		readonly float fps;

		CameraSource(Detector detector, float fps)
		{
			this.detector = detector;
			this.fps = fps;
		}

		public CameraSource Start()
		{
			lock (started)
				started.Add(this);
			return this;
		}

		public void Stop()
		{
			lock (started)
				started.Remove(this);
		}

		public void Release() => Stop();

		/// <summary>The picture is held in front of the phone for a second: every camera started takes its frames of it.</summary>
		internal static void See(byte[] picture)
		{
			CameraSource[] cameras;
			lock (started)
				cameras = started.ToArray();
			foreach (var camera in cameras)
				Host.Phone.RunInBackground(() =>
				{
					for (int i = 0; i < camera.fps; i++)
						camera.detector.ReceiveFrame(new Frame.Builder().SetImageData(Java.Nio.ByteBuffer.Wrap(picture), picture.Length, 1, (int)ImageFormatType.Nv21).Build());
				});
		}

		public sealed class Builder : Java.Lang.Object
		{
			readonly Detector detector;
			float fps = 30;

			public Builder(Context context, Detector detector)
			{
				this.detector = detector;
			}

			public Builder SetFacing(CameraFacing facing) => this;

			public Builder SetAutoFocusEnabled(bool autoFocusEnabled) => this;

			public Builder SetRequestedFps(float fps)
			{
				this.fps = fps;
				return this;
			}

			/// <summary>Frames are as large as what the camera sees.</summary>
			public Builder SetRequestedPreviewSize(int width, int height) => this;

			public CameraSource Build() => new CameraSource(detector, fps);
		}
	}
}

namespace Android.Gms.Vision.Barcodes
{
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

	/// <summary>Finds a QR code where the frame starts with its dark finder pattern.</summary>
	public sealed class BarcodeDetector : Detector
	{
		BarcodeDetector()
		{
		}

		public override SparseArray Detect(Frame frame)
		{
			var items = new SparseArray();
			var data = frame.GrayscaleImageData;
			var picture = new byte[data.Limit()];
			Marshal.Copy(data.GetDirectBufferAddress(), picture, 0, picture.Length);
			if (picture.Length > 0 && picture[0] == 0)
				items.Put(0, new Barcode(Encoding.UTF8.GetString(picture, 1, picture.Length - 1)));
			return items;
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

namespace Android
{
	/// <summary>Image formats, where the scan screen finds them.</summary>
	public enum ImageFormatType
	{
		Nv21 = 17,
	}
}

namespace Android.Util
{
	public sealed class SparseArray : Java.Lang.Object
	{
		readonly SortedList<int, Java.Lang.Object> items = new SortedList<int, Java.Lang.Object>();

		public int Size() => items.Count;

		public Java.Lang.Object ValueAt(int index) => items.Values[index];

		public void Put(int key, Java.Lang.Object value) => items[key] = value;
	}
}

namespace Java.Nio
{
	/// <summary>A direct buffer: native memory with a position and a limit.</summary>
	public sealed class ByteBuffer : Java.Lang.Object, System.IDisposable
	{
		readonly int capacity;
		System.IntPtr address;
		int position, limit;

		ByteBuffer(int capacity)
		{
			this.capacity = limit = capacity;
			address = Marshal.AllocHGlobal(System.Math.Max(capacity, 1));
		}

		public static ByteBuffer AllocateDirect(int capacity) => new ByteBuffer(capacity);

		internal static ByteBuffer Wrap(byte[] bytes)
		{
			var buffer = new ByteBuffer(bytes.Length);
			Marshal.Copy(bytes, 0, buffer.address, bytes.Length);
			return buffer;
		}

		public int Limit() => limit;

		public System.IntPtr GetDirectBufferAddress() => address;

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
			var bytes = new byte[count];
			Marshal.Copy(source.address + source.position, bytes, 0, count);
			Marshal.Copy(bytes, 0, address + position, count);
			position += count;
			source.position = source.limit;
			return this;
		}

		public void Dispose()
		{
			Marshal.FreeHGlobal(address);
			address = System.IntPtr.Zero;
		}

		~ByteBuffer() => Dispose();
	}
}
