// Stands in for the phone itself: the host API that starts the app, reads its screen and acts as the user on it.
using System;
using System.Threading;

namespace Host
{
	public static partial class Phone
	{
		static int background;

		/// <summary>Prints a line the phone shows outside the screen (toasts, pages loaded).</summary>
		public static void Print(string line)
		{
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
	}
}
