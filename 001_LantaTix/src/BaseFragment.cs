/*
 * Base for fragments whose host must implement TManager: OnAttach casts the attaching context into
 * Manager or throws, and OnDetach clears it. OnCreateView inflates the layout named by
 * ViewResourceId without attaching it to the container, then passes the view to SetupView so
 * subclasses can wire it up.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Runtime;
using AndroidX.Fragment.App;

namespace LantaTix
{
    public abstract class BaseFragment<TManager> : Fragment where TManager : class
    {
        protected TManager Manager { get; private set; }
        protected abstract int ViewResourceId { get; }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
      
            if (context is TManager manager)
            {
                Manager = manager;
            }
            else
            {
                throw new InvalidOperationException("Manager should be compatible with type " + typeof(TManager));
            }
        }

        public override void OnDetach()
        {
            // Cleared before base.OnDetach so the fragment keeps no reference to a host it has
            // left.
            Manager = default(TManager);
            base.OnDetach();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(ViewResourceId, container, false);

            SetupView(view);

            return view;
        }

        protected virtual void SetupView(View view)
        {
        }
    }
}
