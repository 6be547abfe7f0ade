/*
 * Edits one kind of timer schedule (astro, on/off or pulse steps) for a device configuration,
 * shown as a list of expandable rows. OnCreateView reads the mode, the channel count and the
 * serialized device data from the fragment arguments. It then picks the matching adapter and loads
 * that mode's steps into it. Each row's view holder forwards clicks and toggles to adapter
 * callbacks, which change the TimerStep in place and call NotifyConfigurationChanged on the
 * hosting NfcConfigure12AxActivity. UpdateConfiguration writes the edited valid steps back into a
 * Device12AxData. Time and offset pickers report to the row through a temporary callback fragment.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.Core.Content;
using LantaTix;
using LantaTix.Configurations;

namespace LantaTix
{
	/// <summary>
	/// One instance handles a single mode. The adapter is chosen from the mode when the view is
	/// created, and every later switch on mode picks the matching branch, so steps go back to the
	/// same list they were read from.
	/// </summary>
	public class NfcConfigure12AxStepsFragment : Fragment
	{
		/// <summary>
		/// Argument key for the mode. Its value is one of ModeAstro, ModeOnOff or ModePulse.
		/// </summary>
		public static readonly string ParameterMode = "com.zentavik.Toolbox.NfcConfigure1282StepFragment.Mode";
		/// <summary>
		/// Cap on the activity's total step count. At a total of 49 the add button is shown; at 50
		/// it is hidden and add clicks are ignored.
		/// </summary>
		private const int MAX_STEPS = 50;

		public const int ModeAstro = 1;
		public const int ModeOnOff = 2;
		public const int ModePulse = 3;

		/// <summary>
		/// Argument key for the channel count. It defaults to 1, and only values above 1 show the
		/// per-step channel choice.
		/// </summary>
		public static readonly string ParameterChannels = "com.zentavik.Toolbox.NfcConfigure1282StepFragment.Channels";

		/// <summary>
		/// Configuration held by the activity, used for the sunrise and sunset hints. It is null
		/// until OnAttach has set manager.
		/// </summary>
		public LantaTix.Configurations.Device12AxData DeviceData => manager?.DeviceData;

		private int mode;
		private int channels;
		private NfcConfigure12AxActivity manager = null;
		private TimerStepListAdapterBase adapter = null;

		private Button add;

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			// The cast requires the host to be NfcConfigure12AxActivity; any other context throws
			// InvalidCastException here.
			this.manager = (NfcConfigure12AxActivity)context;
		}

		public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.fragment_nfc_configure_12ax_steps, container, false);
			byte[] data = null;

			if (this.Arguments != null)
			{
				this.mode = this.Arguments.GetInt(NfcConfigure12AxStepsFragment.ParameterMode, 0);
				this.channels = this.Arguments.GetInt(NfcConfigure12AxStepsFragment.ParameterChannels, 1);
				data = Arguments.GetByteArray(Parameters.DeviceData);
			}

			switch (this.mode)
			{
			case ModeAstro:
				this.adapter = new TimerAstroListAdapter(this, null);
				break;
			case ModeOnOff:
				this.adapter = new TimerOnOffListAdapter(this, null);
				break;
			case ModePulse:
				this.adapter = new TimerPulseListAdapter(this, null);
				break;
			}

			// StepsChanged keeps the add button and list visibility in line with the adapter. The
			// public UpdateView does nothing while the fragment's View is still null, which is the
			// case during this method. That is why the view-taking overload is called explicitly
			// below.
			this.adapter.StepsChanged += (sender, args) => this.UpdateView();

			var list = view.FindViewById<RecyclerView>(Resource.Id.recycler_view);
			list.HasFixedSize = true;
			list.SetLayoutManager(new LinearLayoutManager(this.Activity));
			list.SetAdapter(this.adapter);

			this.add = view.FindViewById<Button>(Resource.Id.timer_new);
			this.add.Click += HandleAddClicked;

			// Loads this mode's steps from the argument bytes, or from a default Device12AxData
			// when no bytes were passed. It then sets the first visibilities on the view just
			// inflated.
			this.UpdateView(view, data != null ? new Device12AxData(data) : new Device12AxData());

			return view;
		}

		public override void OnResume()
		{
			base.OnResume();
			// Recomputed on each resume because the count comes from the activity rather than from
			// this adapter.
			this.add.Visibility = manager.GetTotalStepCount() < MAX_STEPS ? ViewStates.Visible : ViewStates.Gone;
		}

		private void HandleAddClicked(object sender, EventArgs e)
		{
			if (manager.GetTotalStepCount() < MAX_STEPS)
			{
				// Steps still marked invalid are dropped before adding, so unfinished entries
				// don't accumulate. RemoveSteps raises no StepsChanged, so the UpdateView call
				// below refreshes the screen.
				this.adapter.RemoveSteps(x => x.IsValid == false);

				switch (this.mode)
				{
				case ModeAstro:
					// An astro step is marked valid at once. The on/off and pulse steps below are
					// not marked valid here; they become valid when a time is picked in the
					// adapter's OnTimeClicked.
					this.adapter.AddStep(new TimerStep() {
						Type = TimerStepType.AstroOn,
						IsValid = true
					});
					break;
				case ModeOnOff:
					this.adapter.AddStep(new TimerStep() {
						Type = TimerStepType.On
					});
					break;
				case ModePulse:
					// A duration of 1 matches slider progress 0, the lowest value the holder
					// reports.
					this.adapter.AddStep(new TimerStep() {
						Type = TimerStepType.Pulse,
						Duration = 1
					});
					break;
				}

				this.NotifyConfigurationChanged();
				this.UpdateView();

				var list = this.View.FindViewById<RecyclerView>(Resource.Id.recycler_view);
				// The new step was appended at the end, so scrolling to the last position brings
				// it into view.
				list.ScrollToPosition(this.adapter.ItemCount - 1);
			}
		}

		public void RemoveInvalidSteps()
		{
			// RemoveSteps raises no StepsChanged, so the visibilities are refreshed right after.
			this.adapter.RemoveSteps(x => x.IsValid == false);
			this.UpdateView();
		}

		public void UpdateView()
		{
			// View is null before OnCreateView returns and after the view is destroyed, so adapter
			// events fired then change nothing on screen.
			if (this.View != null) {
				this.UpdateView(this.View);
			}
		}

		private void UpdateView(View view)
		{
			// Both visibilities are derived rather than stored. The add button depends on the
			// activity-wide total, and the list is hidden when this adapter holds no rows.
			this.add.Visibility = manager.GetTotalStepCount() < MAX_STEPS ? ViewStates.Visible : ViewStates.Gone;
			view.FindViewById<RecyclerView>(Resource.Id.recycler_view).Visibility = this.adapter.ItemCount > 0 ? ViewStates.Visible : ViewStates.Gone;
		}

		private void UpdateView(View view, Device12AxData config)
		{
			if (config != null)
			{
				// Chooses the Device12AxData getter for this fragment's mode. UpdateConfiguration
				// uses the matching Replace method, so steps return to the list they came from.
				Func<Device12AxData,TimerStep[]> selector = null;

				switch (this.mode)
				{
				case ModeAstro:
					selector = x => x.GetAstroSteps();
					break;
				case ModeOnOff:
					selector = x => x.GetOnOffSteps();
					break;
				case ModePulse:
					selector = x => x.GetPulseSteps();
					break;
				}

				// SetSteps copies the returned array into a new list, rebinds every row and raises
				// StepsChanged.
				this.adapter.SetSteps(selector(config));
			}

			this.UpdateView(view);
		}

		public void UpdateConfiguration(Device12AxData config)
		{
			// GetSteps filters out invalid steps, so any step still invalid is not written into
			// config.
			var steps = this.adapter.GetSteps();

			switch (this.mode)
			{
			case ModeAstro:
				config.ReplaceAstroSteps(steps);
				break;
			case ModeOnOff:
				config.ReplaceOnOffSteps(steps);
				break;
			case ModePulse:
				config.ReplacePulseSteps(steps);
				break;
			}
		}

		public void NotifyConfigurationChanged()
		{
			// Every edit made through the adapters ends here, so the activity learns that the
			// configuration changed.
			this.manager.NotifyConfigurationChanged();
		}

		public void ShowTimeDialog(Action<bool,int,int> callback)
		{
			// The dialog reports to a target fragment, so a hidden fragment carrying the lambda is
			// added under the tag time-callback and set as the dialog's target. When it calls
			// back, the caller's callback gets the success flag and two values, which
			// OnTimeClicked treats as hour and minute. After that the hidden fragment removes
			// itself.
			TimeDialogFragment.SetTimeCallbackFragment fragment = null;

			fragment = new TimeDialogFragment.SetTimeCallbackFragment((isSuccess, v1, v2) => {
				callback(isSuccess, v1, v2);
				this.FragmentManager.BeginTransaction().Remove(fragment).Commit();
			});

			this.FragmentManager.BeginTransaction().Add(fragment, "time-callback").Commit();

			var dialog = new TimeDialogFragment();
			dialog.SetTargetFragment(fragment, 0);
			dialog.Show(this.FragmentManager, "dialog-time");
		}

		public void ShowOffsetDialog(Action<bool,int> callback)
		{
			// Same pattern as ShowTimeDialog, but with one value, the offset, and the tag
			// offset-callback.
			TimeOffsetDialogFragment.SetTimeOffsetCallbackFragment fragment = null;

			fragment = new TimeOffsetDialogFragment.SetTimeOffsetCallbackFragment((isSuccess, v1) => {
				callback(isSuccess, v1);
				this.FragmentManager.BeginTransaction().Remove(fragment).Commit();
			});

			this.FragmentManager.BeginTransaction().Add(fragment, "offset-callback").Commit();

			var dialog = new TimeOffsetDialogFragment();
			dialog.SetTargetFragment(fragment, 0);
			dialog.Show(this.FragmentManager, "dialog-offset");
		}

		/// <summary>
		/// Shared base for the three mode adapters. It owns the step list, the day names and the
		/// row callbacks common to all modes. Subclasses inflate their own row layout and fill in
		/// the mode-specific controls.
		/// </summary>
		private abstract class TimerStepListAdapterBase : AndroidX.RecyclerView.Widget.RecyclerView.Adapter
		{
			private readonly NfcConfigure12AxStepsFragment fragment;
			/// <summary>
			/// Full day names from values_days. The holders index entries 0 to 6, so at least seven
			/// are needed.
			/// </summary>
			private readonly string[] days;
			/// <summary>
			/// Uppercase first letter of each day name, used as the on and off text of the seven
			/// day toggles.
			/// </summary>
			private readonly string[] daysSingleLetter;
			/// <summary>
			/// Replaced as a whole by SetSteps and RemoveSteps, and changed in place by AddStep and
			/// OnDeleteClicked.
			/// </summary>
			private List<TimerStep> steps;

			public event EventHandler StepsChanged;

			public TimerStepListAdapterBase(NfcConfigure12AxStepsFragment fragment, IEnumerable<TimerStep> steps)
			{
				this.fragment = fragment;
				this.steps = steps != null ? steps.ToList() : new List<TimerStep>();
				this.days = fragment.Resources.GetStringArray(Resource.Array.values_days);
				this.daysSingleLetter = this.days.Select(x => x.Substring(0, 1).ToUpperInvariant()).ToArray();
			}

			protected NfcConfigure12AxStepsFragment Fragment => this.fragment;

			public bool HasMultipleChannels => this.fragment.channels > 1;

			public override int ItemCount => this.steps.Count;

			private void OnStepSChanged()
			{
				this.StepsChanged?.Invoke(this, EventArgs.Empty);
			}

			protected TimerStepViewHolder CreateDefaultViewHolder(View view)
			{
				// The holder constructor runs before this initializer, so the Day toggles and
				// Channels already exist when their properties are set. Day1 gets the letter of
				// the first values_days entry, and BindDefaultViewHolder ties Day1 to Monday.
				return new TimerStepViewHolder(this, view) {
					Day1 = {
						TextOn = this.daysSingleLetter[0],
						TextOff = this.daysSingleLetter[0]
					},
					Day2 = {
						TextOn = this.daysSingleLetter[1],
						TextOff = this.daysSingleLetter[1]
					},
					Day3 = {
						TextOn = this.daysSingleLetter[2],
						TextOff = this.daysSingleLetter[2]
					},
					Day4 = {
						TextOn = this.daysSingleLetter[3],
						TextOff = this.daysSingleLetter[3]
					},
					Day5 = {
						TextOn = this.daysSingleLetter[4],
						TextOff = this.daysSingleLetter[4]
					},
					Day6 = {
						TextOn = this.daysSingleLetter[5],
						TextOff = this.daysSingleLetter[5]
					},
					Day7 = {
						TextOn = this.daysSingleLetter[6],
						TextOff = this.daysSingleLetter[6]
					},
					Channels = {
						Visibility = this.HasMultipleChannels ? ViewStates.Visible : ViewStates.Gone
					}
				};
			}

			protected void BindDefaultViewHolder(TimerStepViewHolder holder, TimerStep step)
			{
				// Each toggle shows one bit of the Days flags. For Days = Monday | Friday, only
				// Day1 and Day5 end up checked.
				holder.Day1.Checked = (step.Days & TimerStepDays.Monday) != 0;
				holder.Day2.Checked = (step.Days & TimerStepDays.Tuesday) != 0;
				holder.Day3.Checked = (step.Days & TimerStepDays.Wednesday) != 0;
				holder.Day4.Checked = (step.Days & TimerStepDays.Thursday) != 0;
				holder.Day5.Checked = (step.Days & TimerStepDays.Friday) != 0;
				holder.Day6.Checked = (step.Days & TimerStepDays.Saturday) != 0;
				holder.Day7.Checked = (step.Days & TimerStepDays.Sunday) != 0;
				holder.Channel1.Checked = (step.Channel == TimerStepChannel.ChA);
				holder.Channel2.Checked = (step.Channel == TimerStepChannel.ChB);

                // The compact text lists the full names that SelectByDay picks for this step, so
                // it stays readable while the row is collapsed.
                holder.SetDaysCompact(step.SelectByDay(days));
			}

			protected TimerStep GetStep(int position)
			{
				return this.steps[position];
			}

			public void AddStep(TimerStep step)
			{
				this.steps.Add(step);
				// NotifyItemInserted at the new last index updates only that row instead of
				// rebinding the whole list.
				this.NotifyItemInserted(steps.Count - 1);
				this.OnStepSChanged();
			}

			public void SetSteps(IEnumerable<TimerStep> steps)
			{
				// A null sequence gives an empty list. In either case the adapter keeps its own
				// list, and every row is rebound.
				this.steps = steps != null ? steps.ToList() : new List<TimerStep>();
				this.NotifyDataSetChanged();
				this.OnStepSChanged();
			}

			public void RemoveSteps(Func<TimerStep,bool> condition)
			{
				// Keeps the steps for which condition returns false. Unlike AddStep and SetSteps,
				// it raises no StepsChanged, so callers refresh the view themselves.
				this.steps = this.steps.Where(x => !condition(x)).ToList();
				this.NotifyDataSetChanged();
			}

			public TimerStep[] GetSteps()
			{
				// With one valid and one invalid step, the returned array holds only the valid
				// one.
				return this.steps.Where(x => x.IsValid).ToArray();
			}


			public virtual void OnMaximizeClicked(TimerStepViewHolder holder)
			{
				// The expand state lives only in the holder, and binding doesn't change it, so a
				// recycled row keeps the state it had.
				holder.Maximize();
			}

			public virtual void OnMinimizeClicked(TimerStepViewHolder holder)
			{
				holder.Minimize();
			}

			public virtual void OnDeleteClicked(TimerStepViewHolder holder)
			{
				// AdapterPosition is -1 when the holder has no current position, for example while
				// a removal is pending. Such clicks are ignored.
				if (holder.AdapterPosition >= 0)
				{
					var index = holder.AdapterPosition;
					this.steps.RemoveAt(index);
					this.NotifyItemRemoved(index);
					this.Fragment.NotifyConfigurationChanged();
					// StepsChanged lets the fragment show the add button again or hide the list
					// once it is empty.
					this.OnStepSChanged();
				}
			}

			public virtual void OnChannelToggled(TimerStepViewHolder holder, int channel, bool isChecked)
			{
				// Only the radio that became checked acts; the event from the one being unchecked
				// is ignored.
				if (holder.AdapterPosition >= 0 && isChecked)
				{
					var step = this.GetStep(holder.AdapterPosition);

					switch (channel)
					{
						// Channel 1 maps to ChA and 2 to ChB; any other number leaves Channel
						// unchanged.
						case 1: step.Channel = TimerStepChannel.ChA; break;
						case 2: step.Channel = TimerStepChannel.ChB; break;
					}

					this.Fragment.NotifyConfigurationChanged();
				}
			}

			public virtual void OnDayToggled(TimerStepViewHolder holder, int day, bool isChecked)
			{
				if (holder.AdapterPosition >= 0)
				{
					// Day numbers 1 to 7 map to Monday through Sunday, matching Day1 to Day7. Any
					// other number leaves None.
					var value = TimerStepDays.None;

					switch (day)
					{
					case 1: value =  TimerStepDays.Monday; break;
					case 2: value = TimerStepDays.Tuesday; break;
					case 3: value = TimerStepDays.Wednesday; break;
					case 4: value = TimerStepDays.Thursday; break;
					case 5: value = TimerStepDays.Friday; break;
					case 6: value = TimerStepDays.Saturday; break;
					case 7: value = TimerStepDays.Sunday; break;
					}

					var step = this.GetStep(holder.AdapterPosition);

					if (isChecked)
					{
						step.SetDay(value);
					}
					else
					{
						step.ClearDay(value);
					}

					// The compact day text is refreshed directly, without rebinding the row.
					holder.SetDaysCompact(step.SelectByDay(days));
					this.Fragment.NotifyConfigurationChanged();
				}
			}

			/// <summary>
			/// These hooks do nothing by default, so each mode overrides only the controls its
			/// layout has.
			/// </summary>
			public virtual void OnTimeClicked(TimerStepViewHolder holder) { }

			public virtual void OnSwitchOnToggled(TimerStepViewHolder holder, bool isChecked) { }

			public virtual void OnSwitchOffToggled(TimerStepViewHolder holder, bool isChecked) { }

			public virtual void OnPulseDurationChanged(TimerStepViewHolder holder, int value) { }
		}

		/// <summary>
		/// Rows for sunrise and sunset steps. The switch chooses between on at sunset and off at
		/// sunrise, and the time button edits an offset rather than a clock time.
		/// </summary>
		private class TimerAstroListAdapter : TimerStepListAdapterBase
		{
			public TimerAstroListAdapter(NfcConfigure12AxStepsFragment fragment, TimerStep[] steps) : base(fragment, steps)
			{
			}

			public override RecyclerView.ViewHolder OnCreateViewHolder(Android.Views.ViewGroup parent, int viewType)
			{
				var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.component_nfc_configure_12ax_step_astro, parent, false);
				return this.CreateDefaultViewHolder(view);
			}

			public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
			{
				var step = this.GetStep(position);
				var viewHolder = holder as TimerStepViewHolder;

				this.BindDefaultViewHolder(viewHolder, step);
				this.UpdateView(viewHolder, step);
			}

			private void UpdateView(TimerStepViewHolder holder, TimerStep step)
			{
				// Any type other than AstroOff counts as on.
				var isOn = step.Type == TimerStepType.AstroOn || step.Type != TimerStepType.AstroOff;

				holder.SwitchOn.Checked = isOn;
				holder.SwitchOff.Checked = !isOn;

				holder.ActionIcon.SetImageResource(isOn ? Resource.Drawable.icon_sunset : Resource.Drawable.icon_sunrise);
				var actionName = this.Fragment.Resources.GetString(isOn ? Resource.String.timer_astro_switch_on : Resource.String.timer_astro_switch_off);
				// The label resource holds a braced word. The last braces are found, removed, and
				// the word between them is uppercased, coloured and enlarged 1.4 times. For a text
				// like "on at {sunset}", prefix is 6 and the result is "on at SUNSET", spanned
				// from 6 to 12.
				int prefix = actionName.LastIndexOf('{');
				int suffix = actionName.LastIndexOf('}');
				string men = actionName.Substring(prefix + 1, suffix - prefix - 1);
				var actionNameSpan = new Android.Text.SpannableString(actionName.Remove(prefix, suffix - prefix + 1).Insert(prefix, men.ToUpper()));
				actionNameSpan.SetSpan(new Android.Text.Style.ForegroundColorSpan(new Color(ContextCompat.GetColor(this.Fragment.Context, Resource.Color.timer_choice_day_text_foreground))), prefix, prefix + men.Length, Android.Text.SpanTypes.ExclusiveExclusive);
				actionNameSpan.SetSpan(new Android.Text.Style.RelativeSizeSpan(1.4f), prefix, prefix + men.Length, Android.Text.SpanTypes.ExclusiveExclusive);
				holder.ActionLabel.TextFormatted = actionNameSpan;
				// The hint shows today's computed sunset for on and sunrise for off, matching the
				// icon.
				holder.ActionHint.Text = isOn ? this.GetSunset() : this.GetSunrise();

				holder.Time.Text = LantaTix.Configurations.TimerStep.FormatOffset(step.Offset);
			}

			public override void OnSwitchOnToggled(TimerStepViewHolder holder, bool isChecked)
			{
				if (holder.AdapterPosition >= 0 && isChecked) // Only update when checked; unchecked events are caused by logic used elsewhere.
				{
					var step = this.GetStep(holder.AdapterPosition);
					// Inside the guard isChecked is true, so the step becomes AstroOn. Redrawing
					// then flips the off radio, the icon and the label.
					step.Type = isChecked ? TimerStepType.AstroOn : TimerStepType.AstroOff;
					this.Fragment.NotifyConfigurationChanged();
					this.UpdateView(holder, step);
				}
			}

			public override void OnSwitchOffToggled(TimerStepViewHolder holder, bool isChecked)
			{
				if (holder.AdapterPosition >= 0 && isChecked) // Only update when checked; unchecked events are caused by logic used elsewhere.
				{
					var step = this.GetStep(holder.AdapterPosition);
					step.Type = isChecked ? TimerStepType.AstroOff : TimerStepType.AstroOn;
					this.Fragment.NotifyConfigurationChanged();
					this.UpdateView(holder, step);
				}
			}

			public override void OnTimeClicked(TimerStepViewHolder holder)
			{
				if (holder.AdapterPosition >= 0)
				{
					var step = this.GetStep(holder.AdapterPosition);

					// The step and holder are captured before the dialog opens. A cancelled dialog
					// leaves the offset unchanged.
					this.Fragment.ShowOffsetDialog((isSuccess, value) => {
						if (isSuccess) {
							step.Offset = value;
							this.Fragment.NotifyConfigurationChanged();
							this.UpdateView(holder, step);
						}
					});
				}
			}

			private string GetSunrise()
			{
				// A new DeviceDataAstro is built on each call from the activity's device data and
				// the system time zones, for the current local date. The time is formatted with
				// the current culture's short time pattern.
				var astro = new DeviceDataAstro(this.Fragment.DeviceData, TimeZoneInfo.GetSystemTimeZones());
				return astro.GetSunrise(DateTime.Now).ToShortTimeString();
			}

			private string GetSunset()
			{
				var astro = new DeviceDataAstro(this.Fragment.DeviceData, TimeZoneInfo.GetSystemTimeZones());
				return astro.GetSunset(DateTime.Now).ToShortTimeString();
			}
		}

		/// <summary>
		/// Rows for clock-time steps that switch the output on or off at a chosen minute of the
		/// day.
		/// </summary>
		private class TimerOnOffListAdapter : TimerStepListAdapterBase
		{
			public TimerOnOffListAdapter(NfcConfigure12AxStepsFragment fragment, TimerStep[] steps) : base(fragment, steps)
			{
			}

			public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
			{
				var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.component_nfc_configure_12ax_step_onoff, parent, false);
				return this.CreateDefaultViewHolder(view);
			}

			public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
			{
				var step = this.GetStep(position);
				var viewHolder = holder as TimerStepViewHolder;

				this.BindDefaultViewHolder(viewHolder, step);
				this.UpdateView(viewHolder, step);
			}

			private void UpdateView(TimerStepViewHolder holder, TimerStep step)
			{
				// Any type other than Off counts as on.
				var isOn = step.Type == TimerStepType.On || step.Type != TimerStepType.Off;

				holder.SwitchOn.Checked = isOn;
				holder.SwitchOff.Checked = !isOn;

				var time = LantaTix.Configurations.TimerStep.FormatTime(step.Minutes);
				var format = this.Fragment.Resources.GetString(isOn ? Resource.String.timer_onoff_switch_on : Resource.String.timer_onoff_switch_off);
				holder.ActionLabel.Text = string.Format(format, time);

				// A step without a chosen time shows --:-- in the invalid colour, while
				// ActionLabel still formats step.Minutes.
				if (step.IsValid) {
					holder.Time.Text = time;
					holder.Time.SetTextColor(new Color(ContextCompat.GetColor(this.Fragment.Context, Resource.Color.timer_item_time_text_valid)));
				} else {
					holder.Time.Text = "--:--";
					holder.Time.SetTextColor(new Color(ContextCompat.GetColor(this.Fragment.Context, Resource.Color.timer_item_time_text_invalid)));
				}
			}

			public override void OnSwitchOnToggled(TimerStepViewHolder holder, bool isChecked)
			{
				if (holder.AdapterPosition >= 0 && isChecked) // Only update when checked; unchecked events are caused by logic used elsewhere.
				{
					var step = this.GetStep(holder.AdapterPosition);
					step.Type = isChecked ? TimerStepType.On : TimerStepType.Off;
					this.Fragment.NotifyConfigurationChanged();
					this.UpdateView(holder, step);
				}
			}

			public override void OnSwitchOffToggled(TimerStepViewHolder holder, bool isChecked)
			{
				if (holder.AdapterPosition >= 0 && isChecked) // Only update when checked; unchecked events are caused by logic used elsewhere.
				{
					var step = this.GetStep(holder.AdapterPosition);
					step.Type = isChecked ? TimerStepType.Off : TimerStepType.On;
					this.Fragment.NotifyConfigurationChanged();
					this.UpdateView(holder, step);
				}
			}

			public override void OnTimeClicked(TimerStepViewHolder holder)
			{
				if (holder.AdapterPosition >= 0)
				{
					var step = this.GetStep(holder.AdapterPosition);

					this.Fragment.ShowTimeDialog((isSuccess, hh, mm) => {
						if (isSuccess) {
							step.IsValid = true;
							// Hours and minutes are stored as minutes since midnight, so 7:30
							// becomes 450.
							step.Minutes = hh * 60 + mm;
							this.Fragment.NotifyConfigurationChanged();
							this.Fragment.UpdateView();
							this.UpdateView(holder, step);
						}
					});
				}
			}
		}

		/// <summary>
		/// Rows for pulse steps: a start time plus a duration set with the slider or the step
		/// buttons.
		/// </summary>
		private class TimerPulseListAdapter : TimerStepListAdapterBase
		{
			public TimerPulseListAdapter(NfcConfigure12AxStepsFragment fragment, TimerStep[] steps) : base(fragment, steps)
			{
			}

			public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
			{
				var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.component_nfc_configure_12ax_step_pulse, parent, false);
				return this.CreateDefaultViewHolder(view);
			}

			public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
			{
				var step = this.GetStep(position);
				var viewHolder = holder as TimerStepViewHolder;

				this.BindDefaultViewHolder(viewHolder, step);
				this.UpdateView(viewHolder, step);
			}

			private void UpdateView(TimerStepViewHolder holder, TimerStep step)
			{
				var time = LantaTix.Configurations.TimerStep.FormatTime(step.Minutes);
				var duration = LantaTix.Configurations.TimerStep.FormatDuration(step.Duration, "min", "sec");
				var actionTextFormat = this.Fragment.Resources.GetString(Resource.String.timer_pulse);
				// delimiter is the index of the last '{' in the resource text, where string.Format
				// puts the duration, and the span covers the duration's length from there. For
				// "Pulse {0}" and a five-character duration, the span runs from 6 to 11.
				int delimiter = actionTextFormat.LastIndexOf('{');
				var actionTextSpan = new Android.Text.SpannableString(string.Format(actionTextFormat, duration));
				actionTextSpan.SetSpan(new Android.Text.Style.ForegroundColorSpan(new Color(ContextCompat.GetColor(this.Fragment.Context, Resource.Color.timer_choice_day_text_foreground))), delimiter, delimiter + duration.Length, Android.Text.SpanTypes.ExclusiveExclusive);
				actionTextSpan.SetSpan(new Android.Text.Style.RelativeSizeSpan(1.4f), delimiter, delimiter + duration.Length, Android.Text.SpanTypes.ExclusiveExclusive);
				holder.ActionLabel.TextFormatted = actionTextSpan;

				// Setting progress here is not a user change, so the slider's handler does not
				// write it back.
				holder.SetPulseDuration(step.Duration);

				if (step.IsValid) {
					holder.Time.Text = time;
					holder.Time.SetTextColor(new Color(ContextCompat.GetColor(this.Fragment.Context, Resource.Color.timer_item_time_text_valid)));
				} else {
					holder.Time.Text = "--:--";
					holder.Time.SetTextColor(new Color(ContextCompat.GetColor(this.Fragment.Context, Resource.Color.timer_item_time_text_invalid)));
				}
			}

			public override void OnTimeClicked(TimerStepViewHolder holder)
			{
				if (holder.AdapterPosition >= 0)
				{
					var step = this.GetStep(holder.AdapterPosition);

					this.Fragment.ShowTimeDialog((isSuccess, hh, mm) => {
						if (isSuccess) {
							step.IsValid = true;
							// Same conversion as the on/off rows: 18:05 is stored as 1085.
							step.Minutes = hh * 60 + mm;
							this.Fragment.NotifyConfigurationChanged();
							this.Fragment.UpdateView();
							this.UpdateView(holder, step);
						}
					});
				}
			}

			public override void OnPulseDurationChanged(TimerStepViewHolder holder, int value)
			{
				// The holder has already shifted value to the range 1 to 118. The row is redrawn
				// so the label matches.
				if (holder.AdapterPosition >= 0) {
					var step = this.GetStep(holder.AdapterPosition);
					step.Duration = value;
					this.Fragment.NotifyConfigurationChanged();
					this.UpdateView(holder, step);
				}
			}
		}

		/// <summary>
		/// Holds every control a row layout may contain. The switches and pulse controls are
		/// optional and null-checked; the others are looked up and wired unconditionally.
		/// </summary>
		private class TimerStepViewHolder : RecyclerView.ViewHolder
		{
			/// <summary>
			/// Fixed when the holder is created, from the adapter's channel count.
			/// </summary>
			private readonly bool showChannels;

			public View Channels;
			public View Switches;
			public View Pulse;
			public View Days;
			public View ExpanderOpen;
			public View ExpanderClosed;

			public ImageView ActionIcon;
			public TextView ActionLabel;
			public TextView ActionHint;
			public TextView DaysCompact;
			public SeekBar PulseDuration;

			public Button PulseInc, PulseDec;
			public Button Time;
			public RadioButton SwitchOn;
			public RadioButton SwitchOff;
			public RadioButton Channel1;
			public RadioButton Channel2;
			public ToggleButton Day1;
			public ToggleButton Day2;
			public ToggleButton Day3;
			public ToggleButton Day4;
			public ToggleButton Day5;
			public ToggleButton Day6;
			public ToggleButton Day7;
			public ImageButton Trash;
			public ImageButton MaximizeButton;
			public ImageButton MinimizeButton;

			public TimerStepViewHolder(TimerStepListAdapterBase adapter, View itemView) : base(itemView)
			{
				this.showChannels = adapter.HasMultipleChannels;

				this.Channels = itemView.FindViewById<View>(Resource.Id.schedule_channels);
				this.Switches = itemView.FindViewById<View>(Resource.Id.schedule_switch);
				this.Pulse = itemView.FindViewById<View>(Resource.Id.schedule_pulse);
				this.Days = itemView.FindViewById<View>(Resource.Id.schedule_days);
				this.ExpanderOpen = itemView.FindViewById<View>(Resource.Id.expander_open);
				this.ExpanderClosed = itemView.FindViewById<View>(Resource.Id.expander_closed);

				this.ActionIcon = itemView.FindViewById<ImageView>(Resource.Id.action_icon);
				this.ActionLabel = itemView.FindViewById<TextView>(Resource.Id.action_label);
				this.ActionHint = itemView.FindViewById<TextView>(Resource.Id.action_hint);
				this.DaysCompact = itemView.FindViewById<TextView>(Resource.Id.days_text);
				this.Time = itemView.FindViewById<Button>(Resource.Id.timer_time);

				this.SwitchOn = itemView.FindViewById<RadioButton>(Resource.Id.switch_on);
				this.SwitchOff = itemView.FindViewById<RadioButton>(Resource.Id.switch_off);
				this.Channel1 = itemView.FindViewById<RadioButton>(Resource.Id.ch1);
				this.Channel2 = itemView.FindViewById<RadioButton>(Resource.Id.ch2);

				this.PulseInc = itemView.FindViewById<Button>(Resource.Id.pulse_inc);
				this.PulseDec = itemView.FindViewById<Button>(Resource.Id.pulse_dec);
				this.PulseDuration = itemView.FindViewById<SeekBar>(Resource.Id.pulse_duration);

				this.Day1 = itemView.FindViewById<ToggleButton>(Resource.Id.day1);
				this.Day2 = itemView.FindViewById<ToggleButton>(Resource.Id.day2);
				this.Day3 = itemView.FindViewById<ToggleButton>(Resource.Id.day3);
				this.Day4 = itemView.FindViewById<ToggleButton>(Resource.Id.day4);
				this.Day5 = itemView.FindViewById<ToggleButton>(Resource.Id.day5);
				this.Day6 = itemView.FindViewById<ToggleButton>(Resource.Id.day6);
				this.Day7 = itemView.FindViewById<ToggleButton>(Resource.Id.day7);

				this.Trash = itemView.FindViewById<ImageButton>(Resource.Id.timer_delete);
				this.MaximizeButton = itemView.FindViewById<ImageButton>(Resource.Id.expander_open_button);
				this.MinimizeButton = itemView.FindViewById<ImageButton>(Resource.Id.expander_closed_button);

				// The handlers read AdapterPosition when the event fires, so a recycled holder
				// acts on the step it currently shows.
				this.Time.Click += (sender, e) => adapter.OnTimeClicked(this);
				this.Trash.Click += (sender, e) => adapter.OnDeleteClicked(this);

				if (this.SwitchOn != null)
				{
					this.SwitchOn.CheckedChange += (sender, e) => adapter.OnSwitchOnToggled(this, e.IsChecked);
				}

				if (this.SwitchOff != null)
				{
					this.SwitchOff.CheckedChange += (sender, e) => adapter.OnSwitchOffToggled(this, e.IsChecked);
				}

				if (this.PulseDuration != null)
				{
					// Progress 0 to 117 maps to durations 1 to 118, because every report adds 1.
					this.PulseDuration.Max = 117;

					this.PulseDuration.ProgressChanged += (sender, e) => {
						// Only drags by the user are reported. Otherwise SetPulseDuration during
						// binding would write the value back and raise a configuration change.
						if (e.FromUser)	{
							adapter.OnPulseDurationChanged(this, e.Progress + 1);
						}
					};

					this.PulseInc.Click += (sender, e) => {
						// IncrementProgressBy keeps progress between 0 and Max and does not count
						// as a user change, so the value is reported explicitly. At Max, another
						// press reports 118 again.
						this.PulseDuration.IncrementProgressBy(1);
						adapter.OnPulseDurationChanged(this, this.PulseDuration.Progress + 1);
					};

					this.PulseDec.Click += (sender, e) => {
						this.PulseDuration.IncrementProgressBy(-1);
						adapter.OnPulseDurationChanged(this, this.PulseDuration.Progress + 1);
					};
				}

				this.Channel1.CheckedChange += (sender, e) => adapter.OnChannelToggled(this, 1, e.IsChecked);
				this.Channel2.CheckedChange += (sender, e) => adapter.OnChannelToggled(this, 2, e.IsChecked);
				this.Day1.CheckedChange += (sender, e) => adapter.OnDayToggled(this, 1, e.IsChecked);
				this.Day2.CheckedChange += (sender, e) => adapter.OnDayToggled(this, 2, e.IsChecked);
				this.Day3.CheckedChange += (sender, e) => adapter.OnDayToggled(this, 3, e.IsChecked);
				this.Day4.CheckedChange += (sender, e) => adapter.OnDayToggled(this, 4, e.IsChecked);
				this.Day5.CheckedChange += (sender, e) => adapter.OnDayToggled(this, 5, e.IsChecked);
				this.Day6.CheckedChange += (sender, e) => adapter.OnDayToggled(this, 6, e.IsChecked);
				this.Day7.CheckedChange += (sender, e) => adapter.OnDayToggled(this, 7, e.IsChecked);

				this.MaximizeButton.Click += (sender, e) => adapter.OnMaximizeClicked(this);
				this.MinimizeButton.Click += (sender, e) => adapter.OnMinimizeClicked(this);

				// New holders start expanded.
				this.Maximize();
			}

			public void SetPulseDuration(int value)
			{
				if (this.PulseDuration != null) {
					// Reverses the +1 mapping, so a duration of 5 puts the slider at progress 4.
					this.PulseDuration.Progress = value - 1;
				}
			}

			public void SetDaysCompact(string[] days)
			{
                // Names such as Monday and Friday become "monday, friday".
                this.DaysCompact.Text = string.Join(", ", days).ToLower();
			}

			public void Maximize()
			{
				this.ExpanderOpen.Visibility = ViewStates.Visible;
				this.ExpanderClosed.Visibility = ViewStates.Gone;
				// Channels appear only for multi-channel devices, while Minimize hides them
				// regardless.
				if (this.Channels != null && this.showChannels) {
					this.Channels.Visibility = ViewStates.Visible;
				}
				if (this.Switches != null) {
					this.Switches.Visibility = ViewStates.Visible;
				}
				if (this.Pulse != null) {
					this.Pulse.Visibility = ViewStates.Visible;
				}
				if (this.Days != null) {
					this.Days.Visibility = ViewStates.Visible;
				}

				// The item background shows whether the row is expanded or collapsed.
				this.ItemView.SetBackgroundResource(Resource.Color.timer_item_background_maximized);
			}

			public void Minimize()
			{
				this.ExpanderOpen.Visibility = ViewStates.Gone;
				this.ExpanderClosed.Visibility = ViewStates.Visible;
				if (this.Channels != null) {
					this.Channels.Visibility = ViewStates.Gone;
				}
				if (this.Switches != null) {
					this.Switches.Visibility = ViewStates.Gone;
				}
				if (this.Pulse != null) {
					this.Pulse.Visibility = ViewStates.Gone;
				}
				if (this.Days != null) {
					this.Days.Visibility = ViewStates.Gone;
				}

				this.ItemView.SetBackgroundResource(Resource.Color.timer_item_background_minimized);
			}
		}
	}
}
