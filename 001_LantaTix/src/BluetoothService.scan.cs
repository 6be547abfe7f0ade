/*
 * Declares the scan-result callback delegate and a [Flags] enum whose power-of-two members combine
 * bitwise, with Default as no bits.
 */
using System;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using LantaTix.Common;

namespace LantaTix
{
    public delegate void ScanResultEventhandler(object sender, ScanResultEventArgs args);
}

namespace GarlaVia.Mobile
{
    [Flags]
    public enum BluetoothServiceLeScanMode
    {
        Default = 0,
        IncludeRepeaters = 1,
        IncludeCommands = 2,
        IncludeNoise = 4
    }
}
