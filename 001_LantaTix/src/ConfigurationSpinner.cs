/*
 * Shows a settings row that lets the user pick one string from a list, shown in the fragment's
 * list dialog. The list comes either from an Entries array or from a string-array resource id in
 * EntriesReference. Setting one of these clears the other, and a NullEntry item can be placed in
 * front of the list. GenerateEntries rebuilds the combined list and clears the selection. position
 * indexes that combined list, with -1 meaning nothing is selected; the public Position hides the
 * leading null item. Changes redraw the row and notify the parent fragment once one has been set.
 */
#region Using Directives

using System.Collections.Generic;
using System.Runtime;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;


#endregion

namespace LantaTix
{
	public class ConfigurationSpinner : FrameLayout, LantaTix.IConfigurationView
	{
		#region Constructor 

		public ConfigurationSpinner(Context context) : base(context)
		{
			Initialize(context);
		}

		private void Initialize(Context context)
		{
			View v = View.Inflate(context, Resource.Layout.CRSetting, null);

			vTitle = v.FindViewById<TextView>(Resource.Id.Title);
			vText = v.FindViewById<TextView>(Resource.Id.Text);

			// -1 means nothing is selected. generatedEntries stays null until a list source is
			// set, and until then Activate does nothing.
			position = -1;
			AddView(v);

			UpdateUI();
		}
		#endregion

		#region Properties

		public bool Disabled
		{
			get { return disabled; }
			set
			{
				disabled = value;
				UpdateUI();
			}
		}

		public string Placeholder
		{
			get { return placeholder; }
			set
			{
				placeholder = value;
				UpdateUI();
			}
		}

		public string[] Entries
		{
			get { return entries; }
			set
			{
				entries = value;
				entriesReference = 0;
				// Changing the list source rebuilds the entries, and GenerateEntries resets the
				// selection to none.
				GenerateEntries();

				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public int EntriesReference
		{
			get { return entriesReference; }
			set
			{
				entries = null;
				entriesReference = value;
				GenerateEntries();

				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public string NullEntry
		{
			get { return nullEntry; }
			set
			{
				nullEntry = value;
				// Adding or removing the null item shifts every index, so the list is rebuilt and
				// the selection is cleared.
				GenerateEntries();

				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public int Position
		{
			// The internal index counts the null item and the public one does not. With a null
			// entry, internal 3 reads as 2, and selecting the null item (internal 0) reads as -1.
			get { return nullEntry == null ? position : position - 1; }
			set
			{
				// Set Position after Entries, EntriesReference and NullEntry, because each of
				// those resets the selection.
				position = nullEntry != null ? value + 1 : value;
				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			}
		}

		public string Title
		{
			get { return vTitle.Text; }
			set { vTitle.Text = value ?? "";}
		}

		public View View
		{
			get { return this; }
		}
		#endregion

		#region IConfigurationView implementation

		public void SetConfigurationParent(ConfigurationFragment fragment)
		{
			mFragment = fragment;
		}

		public void Activate()
		{
			if (disabled || generatedEntries == null)
				return;

			// SetConfigurationParent must have run before this.
			mFragment.PopupListDialog(vTitle.Text, generatedEntries, newPosition =>
			{
				// The dialog returns an index into generatedEntries, which already includes the
				// null item, so it is stored without the shift that Position applies.
				position = newPosition;
				UpdateUI();

				if (mFragment != null)
				{
					mFragment.NotifyConfigurationChanged();
				}
			});
		}

		public virtual void UpdateUI()
		{
			vTitle.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));
			vText.SetTextColor(new Color(AndroidX.Core.Content.ContextCompat.GetColor(Context, Disabled || position == -1 ? Resource.Color.UnselectableColor : Resource.Color.SelectableColor)));
			// The chosen entry is shown only when the row is enabled, a list exists and position
			// is within it. Otherwise the placeholder is shown, or "" if there is none.
			vText.Text = !Disabled && generatedEntries != null && position != -1 && position < generatedEntries.Length ? generatedEntries[position] : placeholder ?? "";
		}

		public virtual void GenerateEntries()
		{
			position = -1;

			var content = new List<string>();
			
			if (nullEntry != null)
			{
				content.Add(nullEntry);
			}

			if (entries != null)
			{
				// An explicit array takes precedence over the resource id, and a resource id of 0
				// means no resource.
				content.AddRange(entries);

			}
			else if (entriesReference != 0)
			{
				content.AddRange(Resources.GetStringArray(entriesReference));
			}

			// After this runs the list is never null, but it can be empty or hold only the null
			// item.
			generatedEntries = content.ToArray();
		}

		#endregion

		#region Private data members

		private bool disabled = false;
		private string placeholder = null;
		private string[] generatedEntries = null;
		private string[] entries = null;
		private string nullEntry = null;
		private int entriesReference = 0;
		private int position;
		private TextView vTitle = null;
		private TextView vText = null;
		private ConfigurationFragment mFragment;
		#endregion
	}
}
