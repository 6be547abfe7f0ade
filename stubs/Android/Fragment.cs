// Stands in for AndroidX.Fragment: fragments following their activity's lifecycle, transactions into containers, dialog fragments.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
	public class FragmentActivity : Activity
	{
		readonly Dictionary<int, Fragment> fragmentRequests = new Dictionary<int, Fragment>();
		FragmentManager manager;

		public FragmentManager SupportFragmentManager => manager ??= new FragmentManager(this, null);

		internal override void DispatchState(LifeState state) => manager?.Dispatch(state);

		internal void StartActivityFromFragment(Fragment fragment, Intent intent, int requestCode)
		{
			int code = ((fragmentRequests.Count + 1) << 16) | (requestCode & 0xffff);
			fragmentRequests[code] = fragment;
			StartActivityForResult(intent, code);
		}

		protected internal override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
		{
			if (fragmentRequests.Remove(requestCode, out var fragment))
				fragment.OnActivityResult(requestCode & 0xffff, (int)resultCode, data);
		}

		public override void OnBackPressed()
		{
			if (manager != null && manager.BackStackEntryCount > 0)
				manager.PopBackStack();
			else
				base.OnBackPressed();
		}

		internal override void CreateOptionsMenu()
		{
			base.CreateOptionsMenu();
			foreach (var fragment in manager?.Added.Where(f => f.hasOptionsMenu).ToList() ?? new List<Fragment>())
				fragment.OnCreateOptionsMenu(OptionsMenu, MenuInflater);
		}

		/// <summary>The activity first, then its fragments with a menu, as on a phone.</summary>
		internal bool SelectMenuItem(IMenuItem item) => OnOptionsItemSelected(item) || (manager?.Added.Where(f => f.hasOptionsMenu).ToList() ?? new List<Fragment>()).Any(f => f.OnOptionsItemSelected(item));
	}

	public class Fragment : Java.Lang.Object
	{
		internal LifeState State;
		internal bool hasOptionsMenu;
		internal int containerId;
		internal ViewGroup container;
		FragmentManager childManager;

		public FragmentActivity Activity => FragmentManager?.Activity;

		public Context Context => Activity;

		public Bundle Arguments { get; set; }

		public View View { get; private set; }

		public string Tag { get; internal set; }

		public FragmentManager FragmentManager { get; internal set; }

		public FragmentManager ChildFragmentManager => childManager ??= new FragmentManager(Activity, this);

		public Fragment TargetFragment { get; private set; }

		public int TargetRequestCode { get; private set; }

		public bool IsAdded => FragmentManager != null && State != LifeState.Destroyed;

		public bool IsResumed => State == LifeState.Resumed;

		public Android.Content.Res.Resources Resources => Activity.Resources;

		public LayoutInflater LayoutInflater => Activity.LayoutInflater;

		public void SetTargetFragment(Fragment fragment, int requestCode)
		{
			TargetFragment = fragment;
			TargetRequestCode = requestCode;
		}

		public void SetHasOptionsMenu(bool hasMenu)
		{
			hasOptionsMenu = hasMenu;
			Activity?.InvalidateOptionsMenu();
		}

		public string GetString(int resId) => Resources.GetString(resId);

		public void StartActivity(Intent intent) => Activity.StartActivity(intent);

		public void StartActivityForResult(Intent intent, int requestCode) => Activity.StartActivityFromFragment(this, intent, requestCode);

		public virtual void OnAttach(Context context)
		{
		}

		public virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

		public virtual void OnViewCreated(View view, Bundle savedInstanceState)
		{
		}

		public virtual void OnActivityCreated(Bundle savedInstanceState)
		{
		}

		public virtual void OnStart()
		{
		}

		public virtual void OnResume()
		{
		}

		public virtual void OnPause()
		{
		}

		public virtual void OnStop()
		{
		}

		public virtual void OnDestroyView()
		{
		}

		public virtual void OnDestroy()
		{
		}

		public virtual void OnDetach()
		{
		}

		public virtual void OnSaveInstanceState(Bundle outState)
		{
		}

		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
		}

		public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
		}

		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

		/// <summary>Steps the fragment up or down to the state, one lifecycle call at a time.</summary>
		internal void Move(LifeState target)
		{
			int Rank(LifeState s) => s switch { LifeState.Initialized => 0, LifeState.Created => 1, LifeState.Started => 2, LifeState.Resumed => 3, LifeState.Paused => 2, LifeState.Stopped => 1, _ => 0 };
			while (State != target && !(Rank(State) == Rank(target) && target != LifeState.Destroyed))
			{
				if (Rank(State) < Rank(target) && State != LifeState.Destroyed)
				{
					switch (Rank(State))
					{
						case 0:
							OnAttach(Activity);
							OnCreate(null);
							State = LifeState.Created;
							View = OnCreateView(Activity.LayoutInflater, container, null);
							ShowView();
							if (View != null)
								OnViewCreated(View, null);
							OnActivityCreated(null);
							break;
						case 1:
							OnStart();
							State = LifeState.Started;
							childManager?.Dispatch(State);
							break;
						case 2:
							OnResume();
							State = LifeState.Resumed;
							childManager?.Dispatch(State);
							break;
					}
				}
				else
				{
					switch (Rank(State))
					{
						case 3:
							childManager?.Dispatch(LifeState.Paused);
							OnPause();
							State = LifeState.Paused;
							break;
						case 2:
							childManager?.Dispatch(LifeState.Stopped);
							OnStop();
							State = LifeState.Stopped;
							break;
						default:
							childManager?.Dispatch(LifeState.Destroyed);
							if (State != LifeState.Initialized)
							{
								if (View != null)
									OnDestroyView();
								HideView();
								OnDestroy();
								OnDetach();
							}
							State = LifeState.Destroyed;
							break;
					}
				}
			}
		}

		internal virtual void ShowView()
		{
			if (View != null)
				container?.AddView(View);
		}

		internal virtual void HideView()
		{
			if (View != null)
				container?.RemoveView(View);
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal readonly List<Fragment> Added = new List<Fragment>();
		readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();
		readonly Stack<(FragmentTransaction transaction, List<Fragment> removed)> backStack = new Stack<(FragmentTransaction, List<Fragment>)>();
		readonly Fragment parent;
		LifeState state;

		internal FragmentManager(FragmentActivity activity, Fragment parent)
		{
			Activity = activity;
			this.parent = parent;
			state = parent?.State ?? activity.State;
		}

		internal FragmentActivity Activity { get; }

		public int BackStackEntryCount => backStack.Count;

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

		public Fragment FindFragmentByTag(string tag) => Added.LastOrDefault(f => f.Tag == tag);

		public bool ExecutePendingTransactions()
		{
			var transactions = pending.ToList();
			pending.Clear();
			foreach (var transaction in transactions)
				Execute(transaction);
			return transactions.Count > 0;
		}

		public void PopBackStack() => Looper.MainLooper.Post(() =>
		{
			if (backStack.Count == 0)
				return;
			var (transaction, removed) = backStack.Pop();
			foreach (var fragment in transaction.Operations.Select(o => o.fragment).Where(Added.Contains).ToList())
				Remove(fragment);
			foreach (var fragment in removed)
				Add(fragment, fragment.containerId, fragment.Tag);
		});

		internal void Commit(FragmentTransaction transaction)
		{
			pending.Add(transaction);
			Looper.MainLooper.Post(() => ExecutePendingTransactions());
		}

		internal void Dispatch(LifeState state)
		{
			this.state = state;
			ExecutePendingTransactions();
			foreach (var fragment in Added.ToList())
				fragment.Move(state);
		}

		void Execute(FragmentTransaction transaction)
		{
			var removed = new List<Fragment>();
			foreach (var (kind, containerId, fragment, tag) in transaction.Operations)
			{
				if (kind == "replace")
					foreach (var old in Added.Where(f => f.containerId == containerId).ToList())
					{
						Remove(old);
						removed.Add(old);
					}
				if (kind == "remove")
				{
					Remove(fragment);
					removed.Add(fragment);
				}
				else
					Add(fragment, containerId, tag);
			}
			if (transaction.BackStack)
				backStack.Push((transaction, removed));
		}

		void Add(Fragment fragment, int containerId, string tag)
		{
			fragment.FragmentManager = this;
			fragment.Tag = tag;
			fragment.containerId = containerId;
			fragment.container = containerId == 0 ? null : (ViewGroup)(parent?.View ?? Activity.Content)?.FindViewById(containerId);
			fragment.State = LifeState.Initialized;
			Added.Add(fragment);
			fragment.Move(state == LifeState.Initialized ? LifeState.Initialized : state);
			if (fragment.hasOptionsMenu)
				Activity.InvalidateOptionsMenu();
		}

		internal void Remove(Fragment fragment)
		{
			if (!Added.Remove(fragment))
				return;
			fragment.Move(LifeState.Destroyed);
			if (fragment.hasOptionsMenu)
				Activity.InvalidateOptionsMenu();
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		internal readonly List<(string kind, int containerId, Fragment fragment, string tag)> Operations = new List<(string, int, Fragment, string)>();

		internal FragmentTransaction(FragmentManager manager)
		{
			this.manager = manager;
		}

		internal bool BackStack { get; private set; }

		FragmentTransaction With(string kind, int containerId, Fragment fragment, string tag)
		{
			Operations.Add((kind, containerId, fragment, tag));
			return this;
		}

		public FragmentTransaction Add(int containerViewId, Fragment fragment) => With("add", containerViewId, fragment, null);

		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => With("add", containerViewId, fragment, tag);

		public FragmentTransaction Add(Fragment fragment, string tag) => With("add", 0, fragment, tag);

		public FragmentTransaction Replace(int containerViewId, Fragment fragment) => With("replace", containerViewId, fragment, null);

		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) => With("replace", containerViewId, fragment, tag);

		public FragmentTransaction Remove(Fragment fragment) => With("remove", 0, fragment, null);

		public FragmentTransaction AddToBackStack(string name)
		{
			BackStack = true;
			return this;
		}

		public int Commit()
		{
			manager.Commit(this);
			return 0;
		}

		public int CommitAllowingStateLoss() => Commit();

		public void CommitNow()
		{
			manager.Commit(this);
			manager.ExecutePendingTransactions();
		}
	}

	public class DialogFragment : Fragment, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
	{
		bool dismissed;

		public Dialog Dialog { get; private set; }

		public bool Cancelable { get; set; } = true;

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

		public void Show(FragmentManager manager, string tag) => manager.BeginTransaction().Add(this, tag).Commit();

		public virtual void Dismiss()
		{
			if (dismissed)
				return;
			dismissed = true;
			Dialog?.Dismiss();
			FragmentManager?.BeginTransaction().Remove(this).Commit();
		}

		public virtual void OnCancel(IDialogInterface dialog)
		{
		}

		public virtual void OnDismiss(IDialogInterface dialog)
		{
			Dismiss();
		}

		/// <summary>The fragment's view goes into its dialog, shown over the activity.</summary>
		internal override void ShowView()
		{
			Dialog = OnCreateDialog(null);
			Dialog.Fragment = this;
			Dialog.SetCancelable(Cancelable);
			if (View != null)
				Dialog.SetContentView(View);
			Dialog.Show();
		}

		internal override void HideView()
		{
			dismissed = true;
			Dialog?.Dismiss();
		}
	}
}
