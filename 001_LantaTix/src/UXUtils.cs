/*
 * Shared UI helpers: toolbar setup as the support action bar, visibility toggles, dp-to-pixel
 * conversion, clickable text spans, parsing of numbers and h:mm minute text, local date
 * formatting, and soft keyboard control. The methods keep no state. The three toolbar overloads
 * all end in the string overload, which does the work.
 */
using System;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Content;
using Android.App;
using AndroidX.Fragment.App;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
	public static class UXUtils
	{
		public static void SetToolbarAsDefaultSupportActionBar(this AppCompatActivity activity, Toolbar toolbar)
		{
			// A null title ends up as an empty action bar title.
			SetToolbarAsDefaultSupportActionBar(activity, toolbar, null);
		}

		public static void SetToolbarAsDefaultSupportActionBar(AppCompatActivity activity, Toolbar toolbar, int titleResourceId)
		{
			SetToolbarAsDefaultSupportActionBar(activity, toolbar, activity.Resources.GetString(titleResourceId));
		}

		public static void SetToolbarAsDefaultSupportActionBar(AppCompatActivity activity, Toolbar toolbar, string title)
		{
			if (activity == null)
			{
				throw new ArgumentNullException("activity");
			}

			if (toolbar == null)
			{
				throw new ArgumentNullException("toolbar");
			}

			activity.SetSupportActionBar(toolbar);
			activity.SupportActionBar.SetHomeButtonEnabled(true);
			activity.SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			// A null title is set as an empty string.
			activity.SupportActionBar.Title = title ?? "";
		}

		private sealed class ActionSpan : ClickableSpan
		{
			private readonly Action<View> action;

			public ActionSpan(Action<View> action)
			{
				if (action == null)
					throw new ArgumentNullException("action");

				this.action = action;
			}

			public override void OnClick(View widget)
			{
				this.action(widget);
			}
		}

		public static int GetStatusBarHeight(Activity activity)
		{
			// The height is looked up by name among the platform's own resources. If no such
			// dimension exists, the id is 0 and the method returns 0.
			int resourceId = activity.Resources.GetIdentifier("status_bar_height", "dimen", "android");
			return (resourceId > 0) ? activity.Resources.GetDimensionPixelSize(resourceId) : 0;
		}

		public static ViewStates InvertVisibility(ViewStates visibility, ViewStates hiddenVisibility = ViewStates.Gone)
		{
			// Any state other than Visible, whether Invisible or Gone, becomes Visible; Visible
			// becomes hiddenVisibility.
			return visibility == ViewStates.Visible ? hiddenVisibility : ViewStates.Visible;
		}

		public static void SetVisible<T>(this T self, bool isVisible, ViewStates hiddenVisibility = ViewStates.Gone) where T : View
		{
			self.Visibility = isVisible ? ViewStates.Visible : hiddenVisibility;
		}

		public static void ToggleVisible<T>(this T self, ViewStates hiddenVisibility = ViewStates.Gone) where T : View
		{
			self.Visibility = InvertVisibility(self.Visibility, hiddenVisibility);
		}

		public static void SetOppositeVisibility<T1, T2>(this T1 self, T2 other, ViewStates hiddenVisibility = ViewStates.Gone) where T1 : View where T2 : View
		{
			// Sets this view to the opposite of the other view's state; for example, another view
			// that is Visible makes this one Gone.
			self.Visibility = InvertVisibility(other.Visibility, hiddenVisibility);
		}

		public static int DpToPx(Context context, int dp)
		{
			var displayMetrics = context.Resources.DisplayMetrics;
			// Adding 0.5 before truncating rounds positive values to the nearest pixel. For
			// example, 10 dp at density 2.75 gives 27.5 + 0.5 = 28.
			return (int)(dp * (displayMetrics.Density) + 0.5f);
		}

		public static ClickableSpan CreateClickableSpan(Action<View> action)
		{
			return new ActionSpan(action);
		}

		public static int ParseInt32(TextView view, int defaultValue = 0)
		{
			return (view != null) ? ParseInt32(view.Text, defaultValue) : defaultValue;
		}

		public static int ParseInt32(this string value, int defaultValue = 0)
		{
			int output;
			// Null, empty or non-numeric text, or a number outside the Int32 range, yields
			// defaultValue.
			return (value != null && Int32.TryParse(value, out output)) ? output : defaultValue;
		}

		public static int ParseMinutes(TextView view)
		{
			return (view != null) ? ParseMinutes(view.Text) : 0;
		}

		public static int ParseMinutes(this string value)
		{
			// Text without a colon returns 0, so "90" gives 0, while "1:30" gives 90.
			if (!String.IsNullOrEmpty(value) && value.IndexOf(':') >= 0)
			{
				var values = value.Split(':');
				// More than one colon, or an empty hour part as in ":30", returns 0. A non-numeric
				// part, or an empty minute part as in "1:", makes Int32.Parse throw
				// FormatException.
				if (values.Length == 2 && values[0].Length > 0)
				{
					return (Int32.Parse(values[0]) * 60) + Int32.Parse(values[1]);
				}
			}
			return 0;
		}

		public static string FormatMinutes(int value, int multiplier = 1)
		{
			// The multiplier scales the value first; hours keep the sign while minutes use the
			// absolute value. For example, 125 gives "2:05", -90 gives "-1:30", and 5 with
			// multiplier 30 gives "2:30".
			return String.Format("{0}:{1:D2}", (value * multiplier) / 60, (Math.Abs(value) * multiplier) % 60);
		}

		public static string FormatDateHhMm(DateTime utc)
		{
			// The ticks are re-tagged as UTC whatever the input's Kind, then converted to device
			// local time. The "g" format gives the current culture's short date and short time.
			var datetime = new DateTime(utc.Ticks, DateTimeKind.Utc).ToLocalTime();
			return datetime.ToString("g");
		}

		public static void ShowKeyboard(Activity activity, View edit)
		{
			if (edit != null)
			{
				// Focus is requested first so the input method attaches to this view.
				edit.RequestFocus();

				var imm = (Android.Views.InputMethods.InputMethodManager)activity.GetSystemService(Context.InputMethodService);
				imm.ShowSoftInput(edit, Android.Views.InputMethods.ShowFlags.Implicit);
			}
		}

		public static void HideKeyboard(Activity activity, View edit)
		{
			if (edit != null)
			{
				var imm = (Android.Views.InputMethods.InputMethodManager)activity.GetSystemService(Context.InputMethodService);
				// The view's window token identifies the window whose keyboard is hidden; a null
				// view does nothing.
				imm.HideSoftInputFromWindow(edit.WindowToken, 0);
			}
		}
	}
}
