/*
 * Shows a dialog where the user picks a time offset in whole minutes between -90 and +90 with a
 * SeekBar and two step buttons. OnCreate takes the target fragment as an ISetTimeOffset.
 * OnCreateDialog builds the view, and OnClick reports either the chosen offset or a cancel to that
 * target. SetTimeOffsetCallbackFragment adapts those two calls to a single delegate.
 */
using System;
using Android.Content;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;

namespace LantaTix
{
    public class TimeOffsetDialogFragment : DialogFragment, IDialogInterfaceOnClickListener
    {
        public interface ISetTimeOffset
        {
            void SetTimeOffset(int offset);
            void Cancel();
        }
        /// <summary>
        /// Forwards a confirmed offset as (true, offset) and a cancel as (false, 0), so the
        /// delegate's bool tells the two outcomes apart.
        /// </summary>
        public class SetTimeOffsetCallbackFragment : DialogFragment, ISetTimeOffset
        {
            readonly Action<bool, int> callback;
            public SetTimeOffsetCallbackFragment(Action<bool, int> callback)
            {
                this.callback = callback;
            }
            public virtual void SetTimeOffset(int offset)
            {
                this.callback?.Invoke(true, offset);
            }
            public virtual void Cancel()
            {
                this.callback?.Invoke(false, 0);
            }
        }

        ISetTimeOffset target;
        SeekBar offset;

        const int minValue = -90;
        const int maxValue = 90;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The target fragment must implement ISetTimeOffset, because OnClick calls the target
            // without a null check.
            target = TargetFragment as ISetTimeOffset;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            var contents = this.Activity.LayoutInflater.Inflate(Resource.Layout.dialog_time_offset, null);
            var text = contents.FindViewById<TextView>(Resource.Id.text);

            offset = contents.FindViewById<SeekBar>(Resource.Id.offset);
            // The progress range 0..180 maps onto -90..+90 minutes, and the midpoint of 90 means
            // no offset.
            offset.Max = maxValue - minValue;
            offset.Progress = offset.Max / 2;
            // Progress was set before this handler was attached, so the label is first updated on
            // the user's first change. For example, progress 95 shows "+05 min" and progress 80
            // shows "-10 min".
            offset.ProgressChanged += (sender, e) =>
            {
                var val = e.Progress + minValue;
                text.Text = ((val > 0) ? "+" + val.ToString("D2") : val.ToString("D2")) + " min";
            };

            contents.FindViewById<Button>(Resource.Id.fasterButton).Click += (sender, e) =>
            {
                offset.IncrementProgressBy(1);
            };
            contents.FindViewById<Button>(Resource.Id.slowerButton).Click += (sender, e) =>
            {
                offset.IncrementProgressBy(-1);
            };

            var builder = new AlertDialog.Builder(this.Activity);
            builder.SetView(contents);
            builder.SetTitle(Resource.String.time_offset);
            builder.SetPositiveButton(Resource.String.OK, this);
            builder.SetNegativeButton(Resource.String.Cancel, this);
            var dialog = builder.Create();
            dialog.Show();
            return dialog;
        }

        public void OnClick(IDialogInterface dialog, int which)
        {
            if (which == (int)DialogButtonType.Positive)
            {
                // Progress minus maxValue equals Progress plus minValue only while minValue is
                // -maxValue, so these two stay consistent with the label.
                target.SetTimeOffset(offset.Progress - maxValue);
            }
            else
            {
                target.Cancel();
            }
        }
    }
}
