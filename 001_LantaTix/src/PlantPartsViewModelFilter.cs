/*
 * [Flags] enum with one bit per part kind; All combines the four bits into 0x0F.
 */
using System;
using Android.Bluetooth;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using LantaTix.Common;

namespace LantaTix
{
    [Flags]
    public enum PlantPartsViewModelFilter
    {
        Devices = 0x01,
        VirtualButtons = 0x02,
        DeviceButtons = 0x04,
        FinderButtons = 0x08,
        All = Devices | VirtualButtons | DeviceButtons | FinderButtons
    }
}
