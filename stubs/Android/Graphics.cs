// Stands in for Android.Graphics: colours, and drawing calls that draw nothing (a host has no look).
using System;
using System.Globalization;

namespace Android.Graphics
{
	public struct Color
	{
		public Color(int argb)
		{
			ToArgb = argb;
		}

		public int ToArgb { get; }

		public static Color White => new Color(-1);

		public static Color ParseColor(string colorString)
		{
			var hex = colorString.TrimStart('#');
			// Here "#abc" widens to ffaabbcc and the '#' is optional, while Android's ParseColor
			// rejects both but accepts colour names, which this stub does not.
			if (hex.Length == 3)
				hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
			return new Color((int)uint.Parse(hex.Length == 6 ? "ff" + hex : hex, NumberStyles.HexNumber));
		}
	}

	[Flags]
	public enum PaintFlags
	{
		AntiAlias = 1,
	}

	public class Paint : Java.Lang.Object
	{
		public Paint(PaintFlags flags)
		{
		}

		public Paint(Paint paint)
		{
		}

		public Color Color { get; set; }

		public float StrokeWidth { get; set; }

		public float TextSize { get; set; }

		public Align TextAlign { get; set; }

		public Cap StrokeCap { get; set; }

		/// <summary>
		/// Fixed metrics in this stub (ascent -TextSize, descent 0), while Android measures them
		/// from the typeface and gives a positive descent.
		/// </summary>
		public float Ascent() => -TextSize;

		public float Descent() => 0;

		public void SetStyle(Style style)
		{
		}

		public enum Style
		{
			Fill,
			Stroke,
			FillAndStroke,
		}

		public enum Cap
		{
			Butt,
		}

		public enum Align
		{
			Left,
			Center,
		}
	}

	public class RectF : Java.Lang.Object
	{
		public RectF(float left, float top, float right, float bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public float Left { get; }

		public float Top { get; }

		public float Right { get; }

		public float Bottom { get; }

		public float Width() => Right - Left;

		public float Height() => Bottom - Top;

		public bool Contains(float x, float y) => Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;
	}

	public class Rect : Java.Lang.Object
	{
		public Rect()
		{
		}

		public Rect(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public int Left { get; set; }

		public int Top { get; set; }

		public int Right { get; set; }

		public int Bottom { get; set; }
	}

	public class Path : Java.Lang.Object
	{
		public void Reset()
		{
		}

		public void AddArc(RectF oval, float startAngle, float sweepAngle)
		{
		}

		public void AddOval(RectF oval, Direction dir)
		{
		}

		public enum Direction
		{
			Cw,
			Ccw,
		}
	}

	public class Bitmap : Java.Lang.Object
	{
	}

	public static class BitmapFactory
	{
		public static Bitmap DecodeResource(Content.Res.Resources res, int id) => new Bitmap();
	}

	public class Canvas : Java.Lang.Object
	{
		public int Save() => 0;

		public void Restore()
		{
		}

		/// <summary>
		/// Always true here, while Android reports whether the resulting clip is non-empty.
		/// </summary>
		public bool ClipPath(Path path) => true;

		public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint)
		{
		}

		public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint)
		{
		}

		public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
		{
		}

		public void DrawCircle(float cx, float cy, float radius, Paint paint)
		{
		}

		public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
		{
		}

		public void DrawLines(float[] pts, Paint paint)
		{
		}

		public void DrawPath(Path path, Paint paint)
		{
		}

		public void DrawText(string text, float x, float y, Paint paint)
		{
		}

		public void DrawTextOnPath(string text, Path path, float hOffset, float vOffset, Paint paint)
		{
		}
	}
}

namespace Android.Graphics.Drawables
{
	public class Drawable : Java.Lang.Object
	{
	}

	/// <summary>A drawable file whose root is an animation-list.</summary>
	public class AnimationDrawable : Drawable
	{
		public void Run()
		{
		}
	}
}
