/*
 * Shows a dialog that edits a timer duration in one of six unit modes and reports the result to
 * its target channel fragment. The modes are seconds with tenths, seconds, minutes with seconds,
 * minutes, hours with minutes, and hours. The duration is held as an integer count of tenths of a
 * second: GetValue turns the two pickers into that count for the current mode, and SetValue splits
 * a count back onto them. Create packs the title, time, mode and value into the arguments.
 * OnCreateDialog reads them back, checks the mode's radio button so its handler can set labels and
 * ranges, and then loads the value. On OK, OnClick passes the time argument unchanged, with the
 * chosen mode and count, to SetTime.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using System;

namespace LantaTix
{
    public class NfcConfigure8402TimeDialogFragment : AndroidX.Fragment.App.DialogFragment, IDialogInterfaceOnClickListener
	{
		private const string ParamTitle = "com.zentavik.Toolbox.Title";
		private const string ParamTime = "com.zentavik.Toolbox.Time";
        private const string ParamMode = "com.zentavik.Toolbox.Mode";
        private const string ParamValue = "com.zentavik.Toolbox.Value";

		private NfcConfigure8402ChannelFragment parent;
		private NumberPicker value1;
		private NumberPicker value2;
        private TextView label1;
        private TextView label2;
        private int time;
        private int currentMode;

        public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// If the target fragment is missing or of another type, parent stays null and OnClick
			// reports nothing.
			parent = this.TargetFragment as NfcConfigure8402ChannelFragment;
		}

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            View contentView = Activity.LayoutInflater.Inflate(Resource.Layout.NfcConfigure8402TimeDialog, null);

            value1 = contentView.FindViewById<NumberPicker>(Resource.Id.value1);
            value2 = contentView.FindViewById<NumberPicker>(Resource.Id.value2);
            label1 = contentView.FindViewById<TextView>(Resource.Id.label1);
            label2 = contentView.FindViewById<TextView>(Resource.Id.label2);
            // Only the minimums are set here, because the maximums depend on the mode and are
            // assigned in ModeChanged. value1 has wrapping turned off, so a value above its
            // maximum is clamped rather than wrapped round.
            value1.MinValue = 0;
            value1.WrapSelectorWheel = false;
            value2.MinValue = 0;

            contentView.FindViewById<RadioButton>(Resource.Id.mode1).CheckedChange += (sender, e) => ModeChanged(1, e.IsChecked);
            contentView.FindViewById<RadioButton>(Resource.Id.mode2).CheckedChange += (sender, e) => ModeChanged(2, e.IsChecked);
            contentView.FindViewById<RadioButton>(Resource.Id.mode3).CheckedChange += (sender, e) => ModeChanged(3, e.IsChecked);
            contentView.FindViewById<RadioButton>(Resource.Id.mode4).CheckedChange += (sender, e) => ModeChanged(4, e.IsChecked);
            contentView.FindViewById<RadioButton>(Resource.Id.mode5).CheckedChange += (sender, e) => ModeChanged(5, e.IsChecked);
            contentView.FindViewById<RadioButton>(Resource.Id.mode6).CheckedChange += (sender, e) => ModeChanged(6, e.IsChecked);

            // currentMode must hold the argument before SetMode runs below. The change handler it
            // triggers calls GetValue, which throws for any mode outside 1 to 6.
            time = Arguments.GetInt(ParamTime);
            currentMode = Arguments.GetInt(ParamMode);

            var dialog = new AlertDialog.Builder(Activity)
                .SetTitle(Arguments.GetString(ParamTitle))
                .SetView(contentView)
                .SetPositiveButton(Resource.String.button_ok, this)
                .SetNegativeButton(Resource.String.button_cancel, this)
                .Create();
            dialog.Show();

            // The mode is set before the value because SetValue splits the count by currentMode
            // and relies on the picker ranges that ModeChanged has just set.
            SetMode(contentView, currentMode);
            SetValue(Arguments.GetInt(ParamValue));

            return dialog;
        }

		public void OnClick(IDialogInterface dialog, int which)
		{
			// タイマー時間設定のダイアログで押されたボタンを返す
			if (which == (int)DialogButtonType.Positive && parent != null)
			{
				// Cancel and dismissal send nothing back. time is returned exactly as it arrived
				// in the arguments.
				parent.SetTime(time, currentMode, GetValue());
			}
		}

        private void ModeChanged(int newMode, bool isChecked)
        {
            // Switching radio buttons raises an event for the button being unchecked as well as
            // the one being checked, and only the checked one reconfigures the pickers.
            if (isChecked)
            {
                ModeChanged(newMode);
            }
        }

        private void ModeChanged(int newMode)
        {
            // The count is read under the old mode before the ranges change, then written back
            // under the new one. This carries the duration over, cut to the new mode's resolution:
            // 2 min 30 s in mode 3 is 1500, which mode 4 shows as 2 min.
            int tempValue = GetValue();
            switch (newMode)
            {
                case 1:
                    label1.SetText(Resource.String.Sec);
                    label2.SetText(Resource.String.DeciSec);
                    value1.MaxValue = 999;
                    value2.MaxValue = 9;
                    value2.Visibility = ViewStates.Visible;
                    break;
                case 2:
                    label1.SetText(Resource.String.Sec);
                    // In the single-field modes value2 is hidden and its label blanked, and
                    // GetValue ignores it.
                    label2.Text = "";
                    value1.MaxValue = 9999;
                    value2.Visibility = ViewStates.Gone;
                    break;
                case 3:
                    label1.SetText(Resource.String.min);
                    label2.SetText(Resource.String.Sec);
                    value1.MaxValue = 99;
                    value2.MaxValue = 59;
                    value2.Visibility = ViewStates.Visible;
                    break;
                case 4:
                    label1.SetText(Resource.String.min);
                    label2.Text = "";
                    value1.MaxValue = 9999;
                    value2.Visibility = ViewStates.Gone;
                    break;
                case 5:
                    label1.SetText(Resource.String.Hour);
                    label2.SetText(Resource.String.min);
                    value1.MaxValue = 99;
                    value2.MaxValue = 59;
                    value2.Visibility = ViewStates.Visible;
                    break;
                case 6:
                    label1.SetText(Resource.String.Hour);
                    label2.Text = "";
                    value1.MaxValue = 9999;
                    value2.Visibility = ViewStates.Gone;
                    break;
            }
            currentMode = newMode;
            SetValue(tempValue);
        }

        private void SetMode(View view, int newMode)
        {
            // The radio button is found by building its id name, so mode n needs a view with id
            // "mode" + n. GetIdentifier returns 0 when no such id exists, and that case is turned
            // into an exception.
            int resId = Resources.GetIdentifier("mode" + newMode, "id", Activity.PackageName);
            if (resId == 0)
                throw new InvalidOperationException("newMode has unsupported value: " + newMode);

            view.FindViewById<RadioButton>(resId).Checked = true;
        }

        private int GetValue()
        {
            int v1 = value1.Value;
            int v2 = value2.Value;
            switch (currentMode)
            {
                case 1:   // 秒:100ms
                    // Each case returns tenths of a second. For example, mode 5 with 1 hour and 30
                    // minutes gives (3600 + 1800) * 10 = 54000.
                    return v1 * 10 + v2;
                case 2:   // 秒
                    return v1 * 10;
                case 3:   // 分:秒
                    return (v1 * 60 + v2) * 10;
                case 4:   // 分
                    return v1 * 60 * 10;
                case 5:   // 時間:分
                    return (v1 * 3600 + v2 * 60) * 10;
                case 6:   // 時間
                    return v1 * 3600 * 10;
                default:
                    throw new InvalidOperationException("currentMode has unsupported value: " + currentMode);
            }
        }

        private void SetValue(int value)
        {
            // baseValue is whole seconds. The leftover tenths are kept only in mode 1 and dropped
            // by the other modes. Example: 54000 in mode 5 gives baseValue 5400, value1 = 5400 /
            // 3600 = 1 hour and value2 = 5400 % 3600 / 60 = 30 minutes, and any leftover seconds
            // are discarded.
            var baseValue = value / 10;
            switch (currentMode)
            {
                case 1:   // 秒:100ms
                    value1.Value = baseValue;
                    value2.Value = value % 10;
                    break;
                case 2:   // 秒
                    value1.Value = baseValue;
                    value2.Value = 0;
                    break;
                case 3:   // 分:秒
                    value1.Value = baseValue / 60;
                    value2.Value = baseValue % 60;
                    break;
                case 4:   // 分
                    value1.Value = baseValue / 60;
                    value2.Value = 0;
                    break;
                case 5:   // 時間:分
                    value1.Value = baseValue / 3600;
                    value2.Value = baseValue % 3600 / 60;
                    break;
                case 6:   // 時間
                    value1.Value = baseValue / 3600;
                    value2.Value = 0;
                    break;
                default:
                    throw new InvalidOperationException("currentMode has unsupported value: " + currentMode);
            }
        }

        /**
		 * 引数付き生成メソッド
		 */
		public static NfcConfigure8402TimeDialogFragment Create(string title, int time, int mode, int value)
		{
			var fragment = new NfcConfigure8402TimeDialogFragment();
			// A newly constructed fragment has no arguments bundle, so one is created before the
			// four values are stored.
			if (fragment.Arguments == null)
			{
				fragment.Arguments = new Bundle();
			}

			fragment.Arguments.PutString(ParamTitle, title);
            fragment.Arguments.PutInt(ParamTime, time);
            fragment.Arguments.PutInt(ParamMode, mode);
            fragment.Arguments.PutInt(ParamValue, value);

            return fragment;
		}
	}
}
