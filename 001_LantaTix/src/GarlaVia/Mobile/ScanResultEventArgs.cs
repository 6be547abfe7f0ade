/*
 * Event payload that pairs the untyped platform scan result with the ScanDevice built from it.
 */
using System;

namespace GarlaVia.Mobile
{
    public class ScanResultEventArgs : EventArgs
    {
        public ScanResultEventArgs(object result, ScanDevice device)
        {
            Result = result;
            Device = device;
        }

        public object Result { get; }

        public ScanDevice Device { get; }
    }
}
