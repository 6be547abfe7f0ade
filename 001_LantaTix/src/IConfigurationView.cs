/*
 * Groups several UI contracts. One lets a configuration view be parented and activated, and one
 * dispatches a date and a time. One handles paste bundles, change notices and saving a named
 * configuration. The NfcAction enum has explicit values, with Cancel as -1.
 */
using Android.Views;
using LantaTix.Common;

namespace LantaTix
{
    public interface IConfigurationView
    {
        View View { get; }
        void SetConfigurationParent(ConfigurationFragment fragment);
        void Activate();
    }

    public enum NfcAction
    {
        SyncDateAndTime = 1,
        SendConfiguration = 2,
        Cancel = -1
    };

    public interface IDateTimeSetDispatcher
    {
        void SetDate(System.DateTime date);
        void SetTime(System.DateTime time);
    }

    public interface IDeviceConfigurationManager
    {
        Android.OS.Bundle PasteBundle { get; }
        void SetPasteBundle(Android.OS.Bundle bundle);
        void NotifyConfigurationChanged();
        void SaveCurrentDeviceConfiguration(string name);
        string GetCurrentDeviceConfigurationName();
    }

    public interface IConfigurationManager
    {
        void NotifyConfigurationChanged();
    }
}
