/*
 * Shows the stages of an NFC operation in a dialog: a start view, a progress animation, a
 * completion view and an error view. ShowProgress, ShowComplete and ShowError record the stage in
 * flags and, once the dialog's views exist, switch visibility. OnCreateDialog replays the recorded
 * flags, so a stage set before the dialog was built still shows. The hosting activity learns of
 * cancel and dismissal through INfcProgressManager when it implements that interface, and after
 * completion or an error any touch on the dialog dismisses it.
 */
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

namespace LantaTix
{
	public class NfcProgressDialogFragment : DialogFragment
	{
        /// <summary>
        /// Implemented by the hosting activity to hear when the user cancels, or when the finished
        /// dialog is dismissed by a touch.
        /// </summary>
        public interface INfcProgressManager
        {
            void ProgressCanceled();
            void ProgressDismissed();
        }

        View start;
        View progress;
        View complete;
        View dismiss;
        /// <summary>
        /// The stage flags are only ever set, never cleared, so more than one can be true.
        /// OnCreateDialog applies them in the order progress, complete, error, so the later stage's
        /// views end up shown.
        /// </summary>
        public bool IsProgress
        {
            get;
            private set;
        }

        public bool IsComplete
        {
            get;
            private set;
        }

        public bool IsError
        {
            get;
            private set;
        }

        ImageView imageProgress;
        ImageView imageComplete;
        ImageView imageError;
        TextView error;
        /// <summary>
        /// Kept so that OnCreateDialog can show again an error that was set before the views
        /// existed.
        /// </summary>
        string errorMessage;
        bool showErrorTextOnly;
        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            View view = Activity.LayoutInflater.Inflate(Resource.Layout.NfcProgressDialogFragment, null);

            view.Touch += (sender, e) =>
            {
                if(IsComplete || IsError)
                {
                    (Activity as INfcProgressManager)?.ProgressDismissed();
                    // The activity is notified before Dismiss, while the fragment is still
                    // attached to it.
                    Dismiss();
                }
            };

            // The progress drawable is expected to be an AnimationDrawable; any other drawable is
            // left static without an error.
            imageProgress = view.FindViewById<ImageView>(Resource.Id.image_progress);
            (imageProgress?.Drawable as AnimationDrawable)?.Run();

            imageComplete = view.FindViewById<ImageView>(Resource.Id.image_complete);
            imageComplete.Visibility = ViewStates.Gone;

            imageError = view.FindViewById<ImageView>(Resource.Id.image_error);
            imageError.Visibility = ViewStates.Gone;

            start = view.FindViewById<View>(Resource.Id.start);

            progress = view.FindViewById<View>(Resource.Id.progress);
            progress.Visibility = ViewStates.Gone;

            complete = view.FindViewById<View>(Resource.Id.body);
            complete.Visibility = ViewStates.Gone;

            dismiss = view.FindViewById<View>(Resource.Id.dismiss);
            dismiss.Visibility = ViewStates.Gone;

            error = view.FindViewById<TextView>(Resource.Id.error);
            error.Visibility = ViewStates.Gone;

            if (IsProgress) ShowProgress();
            if (IsComplete) ShowComplete();
            if (IsError && errorMessage != null) ShowError(errorMessage, showErrorTextOnly);

            AlertDialog.Builder builder = new AlertDialog.Builder(Activity);
            builder.SetView(view);

            AlertDialog dialog = builder.Create();
            dialog.Show();
            return dialog;
        }

		/// <summary>
		/// The activity hears ProgressCanceled before the base handler runs.
		/// </summary>
		public override void OnCancel(IDialogInterface dialog)
		{
			(Activity as INfcProgressManager)?.ProgressCanceled();
			base.OnCancel(dialog);
		}

		public void ShowProgress()
		{
            // start is non-null only after OnCreateDialog has run, so before that this call, and
            // the same check in ShowComplete and ShowError, only records the stage.
            if (start != null)
            {
                start.Visibility = ViewStates.Gone;
                dismiss.Visibility = ViewStates.Gone;
                progress.Visibility = ViewStates.Visible;
                imageError.Visibility = ViewStates.Gone;
                imageProgress.Visibility = ViewStates.Visible;
            }

            IsProgress = true;
        }

		public void ShowComplete()
		{
            if (start != null)
            {
                start.Visibility = ViewStates.Gone;
                progress.Visibility = ViewStates.Gone;
                complete.Visibility = ViewStates.Visible;
                dismiss.Visibility = ViewStates.Visible;
                imageProgress.Visibility = ViewStates.Gone;
                imageError.Visibility = ViewStates.Gone;
                imageComplete.Visibility = ViewStates.Visible;
            }

            IsComplete = true;
        }

        public void ShowError(string errorMessage, bool showErrorTextOnly)
        {
            // A null message is rejected because OnCreateDialog replays an error only when its
            // message is set.
            if (errorMessage == null)
            {
                throw new System.ArgumentNullException(nameof(errorMessage));
            }

            this.errorMessage = errorMessage;
            this.showErrorTextOnly = showErrorTextOnly; 

            if (start != null)
            {
                start.Visibility = ViewStates.Gone;
                progress.Visibility = ViewStates.Gone;
                complete.Visibility = ViewStates.Gone;
                error.Visibility = ViewStates.Visible;

                // With showErrorTextOnly only the message appears. The dismiss view and the images
                // stay as they were, for example the progress animation remains visible if
                // ShowProgress ran before.
                if (!showErrorTextOnly)
                {
                    dismiss.Visibility = ViewStates.Visible;
                    imageProgress.Visibility = ViewStates.Gone;
                    imageComplete.Visibility = ViewStates.Gone;
                    imageError.Visibility = ViewStates.Visible;
                }

                error.Text = errorMessage;
            }

             IsError = true;
        }
	}
}
