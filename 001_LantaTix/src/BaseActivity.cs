/*
 * Base activity that tracks whether the screen is in the foreground and drives two optional
 * overlays found in the layout: a busy overlay with an optional text line, and an empty-state
 * overlay. When the layout has no such view, the matching show and hide calls do nothing. It also
 * holds small helpers that show toasts.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;

using LantaTix.Common;

namespace LantaTix
{
    public abstract class BaseActivity : AppCompatActivity
    {
        /// <summary>
        /// True from construction and from each OnResume until the next OnPause. Async work can
        /// check it before touching views of a paused screen.
        /// </summary>
        public bool CanUpdateUI { get; private set; } = true;

        protected View EmptyOverlay { get; private set; }

        protected View BusyOverlay { get; private set; }
        protected TextView BusyOverlayText { get; private set; }


        #region Lifetime

        protected override void OnResume()
        {
            base.OnResume();

            CanUpdateUI = true;
        }

        protected override void OnPause()
        {
            base.OnPause();

            CanUpdateUI = false;
        }

        /// <summary>
        /// FindViewById only finds views after the content view is set, so subclasses call this
        /// after SetContentView. Until then every overlay property stays null.
        /// </summary>
        protected virtual void SetupUI()
        {
            BusyOverlay = FindViewById<View>(Resource.Id.busy);
            BusyOverlayText = BusyOverlay?.FindViewById<TextView>(Resource.Id.busy_text);

            EmptyOverlay = FindViewById<View>(Resource.Id.empty);
        }

        protected void ShowBusy()
        {
            if (BusyOverlay == null)
                return;

            BusyOverlay.SetVisible(true, ViewStates.Invisible);
            BusyOverlayText.SetVisible(false, ViewStates.Gone);
        }

        /// <summary>
        /// An id of 0 or less counts as no text. The text line is then hidden and its previous text
        /// is left in place. The string overload below applies the same rule to null or empty text.
        /// </summary>
        protected void ShowBusy(int textId)
        {
            if (BusyOverlay == null)
                return;

            if (textId > 0)
                BusyOverlayText.SetText(textId);
            BusyOverlay.SetVisible(true, ViewStates.Invisible);
            BusyOverlayText.SetVisible(textId > 0, ViewStates.Gone);
        }

        protected void ShowBusy(string text)
        {
            if (BusyOverlay == null)
                return;

            if (!string.IsNullOrEmpty(text))
                BusyOverlayText.Text = text;
            BusyOverlay.SetVisible(true, ViewStates.Invisible);
            BusyOverlayText.SetVisible(!string.IsNullOrEmpty(text), ViewStates.Gone);
        }

        protected void HideBusy()
        {
            if (BusyOverlay == null)
                return;

            BusyOverlay.SetVisible(false, ViewStates.Invisible);
        }

        protected void HideEmpty()
        {
            if (EmptyOverlay == null)
                return;

            EmptyOverlay.SetVisible(false, ViewStates.Invisible);
        }

        protected void ShowMessage(int textId, ToastLength length = ToastLength.Short)
        {
            Toast.MakeText(this, textId, length).Show();
        }

        /// <summary>
        /// A TaskCanceledException means the operation was cancelled, not that it failed, so no
        /// toast is shown for it.
        /// </summary>
        protected void ShowError(int textId, Exception e) 
        {
            if (!(e is System.Threading.Tasks.TaskCanceledException))
                Toast.MakeText(this, textId, ToastLength.Long).Show();
        }

        #endregion
    }
}
