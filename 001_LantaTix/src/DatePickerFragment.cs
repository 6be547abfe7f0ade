/*
 * Dialog fragment that shows a date picker starting at today and passes the chosen date to its
 * host. The host activity must implement IDateTimeSetDispatcher, and the check runs as soon as the
 * fragment attaches.
 */
using System;

using Android.App;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

using DialogFragment = AndroidX.Fragment.App.DialogFragment;

namespace LantaTix
{
    public class DatePickerFragment :
        DialogFragment,
        DatePickerDialog.IOnDateSetListener
    {
        IDateTimeSetDispatcher mDispatcher;

        public override void OnAttach(Android.Content.Context context)
        {
            base.OnAttach(context);

            // Any host that does not implement the interface fails at attach time, before the
            // dialog is ever shown.
            mDispatcher = context as IDateTimeSetDispatcher;
            if (mDispatcher == null)
                throw new NotSupportedException("activity should implement IDateTimeSetDispatcher");
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var date = DateTime.Now;
            
            // Android's date picker counts months from 0 and DateTime counts from 1. March is
            // Month 3, so the picker is given 2.
            return new DatePickerDialog(Activity, this, date.Year, date.Month - 1, date.Day);
        }

        public void OnDateSet(DatePicker view, int year, int month, int day)
        {
            // Converts back from the picker's 0-based month: 2 becomes 3, which is March.
            mDispatcher.SetDate(new DateTime(year, month + 1, day));
        }
    }
}
