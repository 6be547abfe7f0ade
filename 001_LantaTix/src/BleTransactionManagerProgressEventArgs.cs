/*
 * Carries a progress report from BleTransactionManager: the amount done out of a total, plus
 * whether it counts stream bytes.
 */
using System;

namespace LantaTix
{
	public class BleTransactionManagerProgressEventArgs : EventArgs
	{
		public BleTransactionManagerProgressEventArgs(int progress, int total, bool isStreamWrite = false)
		{
			Total = total;
			Progress = progress;
			IsStreamWrite = isStreamWrite;
		}

		public int Total { get; }
		public int Progress { get; }
		public bool IsStreamWrite { get; }
	}
}
