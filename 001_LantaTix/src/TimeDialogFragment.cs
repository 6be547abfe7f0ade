/*
 * Shows a 24-hour time picker and forwards the result to the target fragment when that fragment
 * implements ISetTime. A picked time calls SetTime and a cancel calls Cancel.
 * SetTimeCallbackFragment adapts those two calls to a single delegate that receives a success flag
 * and the hour and minute.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using AndroidX.Fragment.App;

using DialogFragment = AndroidX.Fragment.App.DialogFragment;

namespace LantaTix
{
    public class TimeDialogFragment : DialogFragment, TimePickerDialog.IOnTimeSetListener
    {
        private ISetTime listener;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            listener = TargetFragment as ISetTime;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            int hh = 0;
            int mm = 0;

            // The picker always opens at 00:00 in 24-hour mode. Nothing from savedInstanceState or
            // the caller preselects a time.
            return new TimePickerDialog(Activity, this, hh, mm, true);
        }

        public void OnTimeSet(Android.Widget.TimePicker view, int hourOfDay, int minute)
        {
            if (listener != null)
                listener.SetTime(hourOfDay, minute);
        }

        public override void OnCancel(Android.Content.IDialogInterface dialog)
        {
            base.OnCancel(dialog);

            if (listener != null)
                listener.Cancel();
        }

        public interface ISetTime
        {
            void SetTime(int hh, int mm);
            void Cancel();
        }

        public class SetTimeCallbackFragment : DialogFragment, ISetTime
        {
            /// <summary>
            /// The callback receives true with the chosen hour and minute on set, and false with 0
            /// and 0 on cancel. Nothing is invoked when it is null.
            /// </summary>
            readonly System.Action<bool, int, int> callback;

            public SetTimeCallbackFragment(System.Action<bool, int, int> callback)
            {
                this.callback = callback;
            }

            public virtual void SetTime(int hh, int mm)
            {
                if (callback != null)
                    callback(true, hh, mm);
            }

            public virtual void Cancel()
            {
                if (callback != null)
                    callback(false, 0, 0);
            }
        }
    }
}
