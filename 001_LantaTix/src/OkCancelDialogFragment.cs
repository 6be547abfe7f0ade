/*
 * Shows a confirmation dialog with a title, a message and two buttons, and reports the user's
 * choice to a listener. The Create methods store all four strings in the fragment's arguments
 * bundle, and OnCreateDialog reads them back from there, so the text survives the fragment being
 * recreated. OnAttach resolves the listener and OnDetach clears it, so button clicks reach a
 * listener only while the fragment is attached.
 */
using Android.Content;
using Android.Widget;

using AndroidX.Fragment.App;

namespace LantaTix
{
    public class OkCancelDialogFragment : DialogFragment, IDialogInterfaceOnClickListener
    {
        /// <summary>
        /// Bundle keys for the four strings; they only need to be distinct from one another within
        /// this fragment's arguments.
        /// </summary>
        private const string ParamTitle = "com.zentavik.Toolbox.YesNoDialogFragment.Title";
        private const string ParamText = "com.zentavik.Toolbox.YesNoDialogFragment.Text";
        private const string ParamActionOk = "com.zentavik.Toolbox.YesNoDialogFragment.ActionOk";
        private const string ParamActionCancel = "com.zentavik.Toolbox.YesNoDialogFragment.ActionCancel";

        public interface IOkCancel
        {
            void Ok();
            void Cancel();
        }

        private IOkCancel listener;

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);

            // A target fragment that implements IOkCancel takes priority over the host context; if
            // neither implements it, attaching fails with NotSupportedException.
            listener = TargetFragment as IOkCancel ?? context as IOkCancel;

            if (listener == null)
                throw new System.NotSupportedException("context should implement OkCancelDialogFragment.IOkCancel");
        }

        public override void OnDetach()
        {
            base.OnDetach();

            listener = null;
        }

        public override Android.App.Dialog OnCreateDialog(Android.OS.Bundle savedInstanceState)
        {
            var container = new FrameLayout(Activity);

            // -1 and -2 stand for match_parent width and wrap_content height.
            var lp = new FrameLayout.LayoutParams(-1, -2);

            // 32 dp is converted to pixels so the margin looks the same at every screen density.
            var textMargin = UXUtils.DpToPx(Activity, 32);

            lp.SetMargins(textMargin, textMargin, textMargin, textMargin);
            lp.Gravity = Android.Views.GravityFlags.Center;

            var text = new TextView(Activity)
            {
                LayoutParameters = lp,
                Text = Arguments.GetString(ParamText)
            };
            container.AddView(text);

            return new Android.App.AlertDialog.Builder(Activity)
                .SetTitle(Arguments.GetString(ParamTitle))
                .SetView(container)
                .SetPositiveButton(Arguments.GetString(ParamActionOk), this)
                .SetNegativeButton(Arguments.GetString(ParamActionCancel), this)
                .Create();
        }

        /// <summary>
        /// Only the negative and positive buttons map to Cancel and Ok; any other button, or a
        /// click after detach, does nothing.
        /// </summary>
        public void OnClick(Android.Content.IDialogInterface dialog, int which)
        {
            if (listener != null)
            {
                if (which == (int)DialogButtonType.Negative)
                    listener.Cancel();
                if (which == (int)DialogButtonType.Positive)
                    listener.Ok();
            }
        }

        public static OkCancelDialogFragment Create(Context context, int titleResourceId, int textResourceId, 
            int actionOkResourceId, int actionCancelResourceId)
        {
            // Resolves the resource ids to strings, then passes them to the string overload.
            return Create(context.Resources.GetString(titleResourceId), context.Resources.GetString(textResourceId),
                context.Resources.GetString(actionOkResourceId), context.Resources.GetString(actionCancelResourceId));
        }

        public static OkCancelDialogFragment Create(string title, string text, string actionOk, string actionCancel)
        {
            var fragment = new OkCancelDialogFragment();

            if (fragment.Arguments == null)
                fragment.Arguments = new Android.OS.Bundle();
            
            fragment.Arguments.PutString(ParamTitle, title);
            fragment.Arguments.PutString(ParamText, text);
            fragment.Arguments.PutString(ParamActionOk, actionOk);
            fragment.Arguments.PutString(ParamActionCancel, actionCancel);

            return fragment;
        }
    }
}
