using System;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using LantaTix.Common;

namespace LantaTix
{
    /// <summary>
    /// Base for steps showing a title, a message and either an image or a percentage bar.
    /// </summary>
    public abstract class CommonStepProgressFragment<TManager> : BaseFragment<TManager> where TManager : class
    {
        private TextView progressPercentage;
        private ProgressBar progressBar;
        private View progressContainer;

        protected TextView Title { get; private set; }
        protected TextView Text { get; private set; }
        protected ImageView Image { get; private set; }

        protected override int ViewResourceId => Resource.Layout.CommonLayoutProgress;

        protected override void SetupView(View view)
        {
            Title = view.FindViewById<TextView>(Resource.Id.textTitle);
            Text = view.FindViewById<TextView>(Resource.Id.textMessage);
            Image = view.FindViewById<ImageView>(Resource.Id.image);
            progressPercentage = view.FindViewById<TextView>(Resource.Id.progressPercentage);
            progressBar = view.FindViewById<ProgressBar>(Resource.Id.progress);
            progressContainer = view.FindViewById<View>(Resource.Id.progressContainer);
        }

        public void ShowPlaceholderImage(int? imageResource = null)
        {
            // Invisible rather than gone keeps the layout height stable when switching.
            UXUtils.SetVisible(progressContainer, false, ViewStates.Invisible);
            UXUtils.SetVisible(Image, true);

            if (imageResource.HasValue)
            {
                Image.SetImageResource(imageResource.Value);
            }

            // Animated drawables are started so placeholders animate.
            if (Image.Drawable is AnimationDrawable animationDrawable)
            {
                animationDrawable.Run();
            }
        }

        /// <summary>
        /// Hides the image completely and resets the bar, by default to 0%.
        /// </summary>
        public void ShowProgress(int percentage = 0)
        {
            UXUtils.SetVisible(progressContainer, true, ViewStates.Invisible);

            UXUtils.SetVisible(Image, false, ViewStates.Gone);
            Image.ClearAnimation();

            UpdateProgress(percentage);
        }

        /// <summary>
        /// Expects 0 to 100; the value is written to both the label and the bar unchanged.
        /// </summary>
        public void UpdateProgress(int percentage)
        {
            progressPercentage.Text = $"{percentage}%";
            progressBar.Progress = percentage;
        }
    }
}
