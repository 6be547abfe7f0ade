/*
 * Dialog fragment that shows a time picker starting at the current time and passes the chosen time
 * to its host. The host must implement IDateTimeSetDispatcher, and the check runs when the
 * fragment attaches.
 */
using System;

using Android.App;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Format;
using Android.Views;
using Android.Widget;

using DialogFragment = AndroidX.Fragment.App.DialogFragment;

namespace LantaTix
{
    public class TimePickerFragment :
        DialogFragment,
        TimePickerDialog.IOnTimeSetListener
    {
        IDateTimeSetDispatcher mDispatcher;

        public override void OnAttach(Android.Content.Context context)
        {
            base.OnAttach(context);

            // A host that does not implement the interface fails here, before the dialog opens.
            mDispatcher = context as IDateTimeSetDispatcher;
            if (mDispatcher == null)
                throw new NotSupportedException("activity should implement IDateTimeSetDispatcher");
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var time = DateTime.Now;
            var hour = time.Hour;
            var minute = time.Minute;

            // The picker follows the device's 12- or 24-hour setting.
            return new TimePickerDialog(Activity, this, hour, minute, DateFormat.Is24HourFormat(Activity));
        }

        public void OnTimeSet(TimePicker view, int hourOfDay, int minute)
        {
            // The picked time is set on today's date with seconds at zero. For example, 14:05
            // picked on any day gives that day at 14:05:00.
            mDispatcher.SetTime(new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hourOfDay, minute, 0));
        }
    }
}
