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

		public FragmentManager SupportFragmentManager => manager ??= new FragmentManager(this);

		internal override void DispatchState(LifeState state) => manager?.Dispatch(state);

		internal void StartActivityFromFragment(Fragment fragment, Intent intent, int requestCode)
		{
			// Request codes wider than 16 bits are masked without complaint here, while AndroidX
			// rejects them with an exception.
			int code = ((fragmentRequests.Count + 1) << 16) | (requestCode & 0xffff);
			fragmentRequests[code] = fragment;
			StartActivityForResult(intent, code);
		}

		protected internal override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
		{
			if (fragmentRequests.Remove(requestCode, out var fragment))
				fragment.OnActivityResult(requestCode & 0xffff, (int)resultCode, data);
		}

	}

	public class Fragment : Java.Lang.Object
	{
		internal LifeState State;
		internal int containerId;
		internal ViewGroup container;

		public FragmentActivity Activity => FragmentManager?.Activity;

		public Context Context => Activity;

		public Bundle Arguments { get; set; }

		public View View { get; private set; }

		public string Tag { get; internal set; }

		public FragmentManager FragmentManager { get; internal set; }

		public Fragment TargetFragment { get; private set; }

		public bool IsResumed => State == LifeState.Resumed;

		public Android.Content.Res.Resources Resources => Activity.Resources;

		public LayoutInflater LayoutInflater => Activity.LayoutInflater;

		/// <summary>
		/// The request code is dropped in this stub, while AndroidX keeps it as the target request
		/// code.
		/// </summary>
		public void SetTargetFragment(Fragment fragment, int requestCode)
		{
			TargetFragment = fragment;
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

		public virtual void OnStart()
		{
		}

		public virtual void OnResume()
		{
		}

		public virtual void OnPause()
		{
		}

		public virtual void OnDetach()
		{
		}

		/// <summary>
		/// Nothing in this stub calls this, while AndroidX calls it when the activity saves its
		/// state.
		/// </summary>
		public virtual void OnSaveInstanceState(Bundle outState)
		{
		}

		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
		}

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
						// OnCreate and OnCreateView always get a null bundle here, while AndroidX
						// passes the saved state when a fragment is restored.
						case 0:
							OnAttach(Activity);
							OnCreate(null);
							State = LifeState.Created;
							View = OnCreateView(Activity.LayoutInflater, container, null);
							ShowView();
							break;
						case 1:
							OnStart();
							State = LifeState.Started;
							break;
						case 2:
							OnResume();
							State = LifeState.Resumed;
							break;
					}
				}
				else
				{
					switch (Rank(State))
					{
						case 3:
							OnPause();
							State = LifeState.Paused;
							break;
						// Stopping calls no OnStop, and the default branch calls no OnDestroyView
						// or OnDestroy, while AndroidX calls each of them.
						case 2:
							State = LifeState.Stopped;
							break;
						default:
							if (State != LifeState.Initialized)
							{
								HideView();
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
		readonly List<Fragment> added = new List<Fragment>();
		readonly List<FragmentTransaction> pending = new List<FragmentTransaction>();
		LifeState state;

		internal FragmentManager(FragmentActivity activity)
		{
			Activity = activity;
			state = activity.State;
		}

		internal FragmentActivity Activity { get; }

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

		public Fragment FindFragmentByTag(string tag) => added.LastOrDefault(f => f.Tag == tag);

		internal void ExecutePendingTransactions()
		{
			var transactions = pending.ToList();
			pending.Clear();
			foreach (var transaction in transactions)
				Execute(transaction);
		}

		internal void Commit(FragmentTransaction transaction)
		{
			pending.Add(transaction);
			Looper.MainLooper.Post(() => ExecutePendingTransactions());
		}

		internal void Dispatch(LifeState state)
		{
			this.state = state;
			ExecutePendingTransactions();
			foreach (var fragment in added.ToList())
				fragment.Move(state);
		}

		void Execute(FragmentTransaction transaction)
		{
			foreach (var (kind, containerId, fragment, tag) in transaction.Operations)
			{
				if (kind == "replace")
					foreach (var old in added.Where(f => f.containerId == containerId).ToList())
						Remove(old);
				if (kind == "remove")
					Remove(fragment);
				else
					Add(fragment, containerId, tag);
			}
		}

		void Add(Fragment fragment, int containerId, string tag)
		{
			fragment.FragmentManager = this;
			fragment.Tag = tag;
			fragment.containerId = containerId;
			fragment.container = containerId == 0 ? null : (ViewGroup)Activity.Content?.FindViewById(containerId);
			fragment.State = LifeState.Initialized;
			added.Add(fragment);
			fragment.Move(state);
		}

		void Remove(Fragment fragment)
		{
			if (added.Remove(fragment))
				fragment.Move(LifeState.Destroyed);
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

		public int Commit()
		{
			manager.Commit(this);
			// Always 0 in this stub, while AndroidX returns a negative number unless the
			// transaction was added to the back stack.
			return 0;
		}

		public void CommitNow()
		{
			manager.Commit(this);
			// This runs every pending transaction, including ones committed earlier, while
			// AndroidX's CommitNow runs only this one.
			manager.ExecutePendingTransactions();
		}
	}

	public class DialogFragment : Fragment
	{
		bool dismissed;

		public Dialog Dialog { get; private set; }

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
