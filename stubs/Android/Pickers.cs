// Stands in for Android's pickers (number, time, date) and their dialogs; the user enters a value with `type`.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Widget
{
	public class NumberPicker : LinearLayout
	{
		public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public int MinValue { get; set; }

		public int MaxValue { get; set; }

		public int Value { get; set; }

		/// <summary>
		/// This has no effect here, and Enter always clamps to MinValue..MaxValue, whereas
		/// Android's NumberPicker wraps an out-of-range value when this is set.
		/// </summary>
		public bool WrapSelectorWheel { get; set; }

		internal override void Enter(string text) => Value = Math.Clamp(int.Parse(text), MinValue, MaxValue);

		internal override string Shown => Value + " (" + MinValue + ".." + MaxValue + ")";
	}

	public class TimePicker : FrameLayout
	{
		public TimePicker(Context context) : base(context)
		{
		}

		internal int Hour, Minute;

		internal override void Enter(string text)
		{
			var time = TimeSpan.Parse(text);
			Hour = time.Hours;
			Minute = time.Minutes;
		}

		internal override string Shown => Hour.ToString("00") + ":" + Minute.ToString("00");
	}

	public class DatePicker : FrameLayout
	{
		public DatePicker(Context context) : base(context)
		{
		}

		internal DateTime Date;

		internal override void Enter(string text) => Date = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

		internal override string Shown => Date.ToString("yyyy-MM-dd");
	}
}

namespace Android.App
{
	public class TimePickerDialog : AlertDialog
	{
		/// <summary>
		/// is24HourView is ignored, and the picker always shows a 24-hour time, whereas Android can
		/// show a 12-hour time with AM/PM.
		/// </summary>
		public TimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
		{
			var picker = new TimePicker(context) { Hour = hourOfDay, Minute = minute };
			SetContentView(picker);
			Buttons[DialogButtonType.Positive] = Button(context, "OK", () => listener.OnTimeSet(picker, picker.Hour, picker.Minute));
			Buttons[DialogButtonType.Negative] = Button(context, "Cancel", () => { });
		}

		public interface IOnTimeSetListener
		{
			void OnTimeSet(TimePicker view, int hourOfDay, int minute);
		}
	}

	public class DatePickerDialog : AlertDialog
	{
		public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base(context)
		{
			var picker = new DatePicker(context) { Date = new DateTime(year, month + 1, dayOfMonth) };
			SetContentView(picker);
			Buttons[DialogButtonType.Positive] = Button(context, "OK", () => listener.OnDateSet(picker, picker.Date.Year, picker.Date.Month - 1, picker.Date.Day));
			Buttons[DialogButtonType.Negative] = Button(context, "Cancel", () => { });
		}

		public interface IOnDateSetListener
		{
			void OnDateSet(DatePicker view, int year, int month, int dayOfMonth);
		}
	}
}
