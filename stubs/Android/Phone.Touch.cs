// Stands in for a finger on the touch screen: the host API that touches a view at points and drags through them.
using System.Linq;
using Android.Views;

namespace Host
{
	public static partial class Phone
	{
		/// <summary>A view touched for the first time is laid out as a square this many pixels wide.</summary>
		public const int TouchSize = 1000;

		/// <summary>Puts a finger on the view at the first point (x, y from its top left corner), moves it through the others and lifts it at the last.</summary>
		public static void Touch(string name, params (float X, float Y)[] points) => Run(() =>
		{
			var view = Find(name);
			if (view.Width == 0)
				view.Layout(TouchSize, TouchSize);
			view.PerformTouch(MotionEventActions.Down, points[0].X, points[0].Y);
			foreach (var point in points.Skip(1))
				view.PerformTouch(MotionEventActions.Move, point.X, point.Y);
			view.PerformTouch(MotionEventActions.Up, points[^1].X, points[^1].Y);
		});
	}
}
