/*
 * Hosts configuration rows in a ListView and routes their events. AddConfigurationView makes this
 * fragment the row's parent and appends the row to the adapter. Clicking a list item calls that
 * row's Activate. Rows then call back into the Popup*Dialog methods to show a dialog fragment, and
 * into NotifyConfigurationChanged to report edits to the hosting activity. OnAttach throws unless
 * the activity implements IConfigurationManager. The adapter is only created in OnCreateView, so
 * rows can be added only after that.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.Fragment.App;

using Fragment = AndroidX.Fragment.App.Fragment;

#endregion

namespace LantaTix
{
	public class ConfigurationFragment : Fragment
	{
		#region Protected methods

		/// <summary>
		/// mAdapter is null until OnCreateView has run, so rows must be added after the view
		/// exists.
		/// </summary>
		protected void AddConfigurationView(IConfigurationView view)
		{
			view.SetConfigurationParent(this);
			mAdapter.Add(view);
		}
		#endregion

		#region Public methods

		public virtual void NotifyConfigurationChanged()
		{
			// A notification sent while no manager is attached is dropped without any effect.
			if (mConfigurationManager != null)
			{
				mConfigurationManager.NotifyConfigurationChanged();
			}
		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);

			// The "as" cast yields null when the context does not implement the interface, and
			// that case is rejected just below.
			mConfigurationManager = context as IConfigurationManager;

			if (mConfigurationManager == null)
			{
				throw new NotSupportedException("activity should implement IConfigurationManager");
			}
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// A new, empty adapter is built every time the view is created, so rows added to an
			// earlier adapter do not carry over.
			mAdapter = new ConfigurationAdapter(Activity);

			var v = new ListView(Activity);
			v.Adapter = mAdapter;

			v.ItemClick += (sender, e) =>
			{
				// The list has no header rows, so the click position maps directly to the adapter
				// index.
				mAdapter[e.Position].Activate();
			};

			return v;
		}

		public void PopupValueDialog(string title, string oldValue, Action<string> select)
		{
			// Every popup is shown under the same "dialog" tag. Each dialog hands its result back
			// through the select callback.
			var fragment = new ConfigurationValueDialogFragment(title, oldValue, select);
			fragment.Show(FragmentManager, "dialog");
		}

		public void PopupListDialog(string title, string[] entries, Action<int> select)
		{
			var fragment = new ConfigurationListDialogFragment(title, entries, select);
			fragment.Show(FragmentManager, "dialog");
		}

		public void PopupLatLngDialog(string title, string oldValue, string mode, Action<string,int> select)
		{
			var fragment = new ConfigurationLatLngDialogFragment(title, oldValue, mode, select);
			fragment.Show(FragmentManager, "dialog");
		}
		
		public void PopupTimeDialog(string title, string oldValue, Action<string> select)
		{
			var fragment = new ConfigurationTimeDialogFragment(title, oldValue, select);
			fragment.Show(FragmentManager, "dialog");
		}

		public void PopupDateDialog(string title, string oldValue, Action<string> select)
		{
			var fragment = new ConfigurationDateDialogFragment(title, oldValue, select);
			fragment.Show(FragmentManager, "dialog");
		}

		#endregion

		#region Private data members

		private IConfigurationManager mConfigurationManager;
		private ConfigurationAdapter mAdapter;
		#endregion

		#region ConfigurationAdapter

		/// <summary>
		/// Serves row views that were built in advance instead of inflating them per position.
		/// </summary>
		private class ConfigurationAdapter : BaseAdapter<IConfigurationView>
		{
			#region Constructor

			public ConfigurationAdapter(Android.App.Activity context)
			{
				// The context is only checked here and is not stored.
				if (context == null)
				{
					throw new ArgumentNullException("context");
				}

				this.mItems = new List<IConfigurationView>();
			}

			#endregion

			#region Base class overrides

			public override IConfigurationView this[int index]
			{
				get { return mItems[index]; }
			}

			public override int Count
			{
				get { return mItems.Count; }
			}

			public override int ViewTypeCount
			{
				// Counts the distinct row classes, with a minimum of 1. For example, two checkbox
				// rows and one value row give 2.
				get { return Math.Max(mItems.Select(x => x.GetType()).Distinct().Count(), 1); }
			}
			#endregion

			#region Public methods

			public void Add(IConfigurationView view)
			{
				mItems.Add(view);
				NotifyDataSetChanged();
			}

			public override long GetItemId(int position)
			{
				// The item id is the row view's Android Id.
				return mItems[position].View.Id;
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				// The stored row is returned and convertView is ignored, so each row keeps its own
				// widgets and state.
				return mItems[position].View;
			}
			#endregion

			#region Private data members

			private readonly List<IConfigurationView> mItems;
			#endregion
		}
		
		#endregion
	}
}
