/*
 * Builds the screens of a step-by-step setup flow for a Bluetooth device, where each step is a
 * fragment driven by a shared BleDeviceInitActivity reached through Manager. Most steps derive
 * from CommonStepPictureFragment, which finds a title, two texts and an image, then plays the
 * image if it is an animation. The list step binds a RecyclerView to the activity's adapter. The
 * name step pushes typed text back to the activity. Each fragment reads the device tag from its
 * Arguments and uses UXBleDeviceUtils to turn it into localized wording inside a short-lived
 * Platform. Subclasses must call base.SetupView before touching Title, Text or Image.
 */
using System;

using Android.OS;
using Android.Widget;
using Android.Views;

using LantaTix.Common;
using Fragment = AndroidX.Fragment.App.Fragment;
using Android.Graphics.Drawables;
using AndroidX.RecyclerView.Widget;
using Android.Bluetooth;
using Android.Content;
using Android.Gms.Common.Apis;
using Android.App;

namespace LantaTix
{
    public static class UXBleDeviceUtils
    {
        public const string StringRef0 = "ref0";
        public const string StringRef1 = "ref1";
        public const string StringRefN = "refN";
        public const string StringInitTitle = "init_title";

        /// <summary>
        /// Chooses the singular or plural form by count and builds the key "device_{tag}_{suffix}".
        /// Only a count of exactly 1 selects the singular form, so 0, 2 or a negative count all use
        /// the plural. For example, tag "abc" with count 3 looks up "device_abc_refN".
        /// </summary>
        public static string GetDeviceString(IFinderPlatform platform, string deviceTag, int count)
        {
            if (count == 1)
                return platform.GetLocalizedString(string.Format("device_{0}_{1}", deviceTag, StringRef1));

            return platform.GetLocalizedString(string.Format("device_{0}_{1}", deviceTag, StringRefN));
        }


        /// <summary>
        /// Builds the same key shape as the count overload but takes the suffix directly. Callers
        /// in this file pass StringRef1 or StringRefN.
        /// </summary>
        public static string GetDeviceString(IFinderPlatform platform, string deviceTag, string stringName)
        {
            return platform.GetLocalizedString(string.Format("device_{0}_{1}", deviceTag, stringName));
        }
    }


    public abstract class CommonStepPictureFragment<TManager> : BaseFragment<TManager> where TManager : class
    {
        protected TextView Title { get; private set; }
        protected TextView Text { get; private set; }
        protected TextView Text2 { get; private set; }
        protected ImageView Image { get; private set; }

        protected override int ViewResourceId { get { return Resource.Layout.view_step_picture; } }

        /// <summary>
        /// Only fills the properties. Subclasses set the wording and the picture after calling
        /// this.
        /// </summary>
        protected override void SetupView(View view)
        {
            Title = view.FindViewById<TextView>(Resource.Id.title);
            Text = view.FindViewById<TextView>(Resource.Id.text);
            Text2 = view.FindViewById<TextView>(Resource.Id.viewStepPictureText2);
            Image = view.FindViewById<ImageView>(Resource.Id.viewStepPictureImage);
        }


        /// <summary>
        /// Does nothing when the layout has no image view. The drawable is started only when it is
        /// an AnimationDrawable; a static image is just shown.
        /// </summary>
        protected void SetImageResource(int imageResource)
        {
            if (Image != null)
            {
                Image.SetImageResource(imageResource);

                AnimationDrawable drawable = Image.Drawable as AnimationDrawable;
                drawable?.Run();
            }
        }
    }


    public class BleDeviceInitSearchFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            // The tag comes from the arguments the fragment was created with. Its value decides
            // which localized device strings are looked up.
            string deviceTag = Arguments.GetString(Parameters.DeviceTag);

            // The Platform is disposed at the end of the block, so it is only used to resolve
            // strings here.
            using (Platform platform = new Platform(Activity))
            {
                // Uses the plural wording because the search step is not yet about a single
                // device.
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_search_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRefN));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_search_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRefN));
            }

            SetImageResource(Resource.Drawable.animation_reganchor2_search);
        }
    }


    public class BleDeviceInitListFragment : BaseFragment<BleDeviceInitActivity>
    {
        private TextView title;
        private LinearLayoutManager layoutManager;
        private RecyclerView list;



        protected override int ViewResourceId { get { return Resource.Layout.view_recyclerview; } }

        protected override void SetupView(View view)
        {
            base.SetupView(view);

            // Manager is the hosting activity and serves as the Context for the layout manager and
            // the divider.
            layoutManager = new LinearLayoutManager(Manager);

            title = view.FindViewById<TextView>(Resource.Id.title);
            // A placeholder title until UpdateUI fills in the count.
            title.SetText(Resource.String.manage_bleinit_list_title_device);

            list = view.FindViewById<RecyclerView>(Resource.Id.viewRecyclerView);
            list.HasFixedSize = true;
            list.AddItemDecoration(new DividerItemDecoration(Manager, layoutManager.Orientation));
            list.SetLayoutManager(layoutManager);
            // The adapter belongs to the activity, which owns the found devices. UpdateUI reads
            // its ItemCount.
            list.SetAdapter(Manager.DeviceListAdapter);
        }



        /// <summary>
        /// Recomputes the title from the adapter's current item count. With a device tag, the count
        /// and the singular or plural device word are formatted in; for example, 1 item picks the
        /// StringRef1 form. Without a tag, only the count goes into the selection text. Nothing
        /// happens while Manager is null.
        /// </summary>
        public void UpdateUI()
        {
            string deviceTag = Arguments.GetString(Parameters.DeviceTag);

            if (Manager != null)
            {
                using (Platform platform = new Platform(Activity))
                {
                    int count = Manager.DeviceListAdapter.ItemCount;

                    if (deviceTag != null)
                        title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_list_title_device), count, UXBleDeviceUtils.GetDeviceString(platform, deviceTag, count));
                    else
                        title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_list_title_selection_text), count);
                }
            }
        }
    }


    public abstract class CommonStepNameFragment<TManager> : BaseFragment<TManager> where TManager : class
    {
        protected TextView Title { get; private set; }
        protected TextView Text { get; private set; }
        protected Google.Android.Material.TextField.TextInputLayout InputName { get; private set; }


        protected override int ViewResourceId { get { return Resource.Layout.view_step_name; } }


        protected override void SetupView(View view)
        {
            Title = view.FindViewById<TextView>(Resource.Id.title);
            Text = view.FindViewById<TextView>(Resource.Id.text);
            InputName = view.FindViewById<Google.Android.Material.TextField.TextInputLayout>(Resource.Id.viewStepNameInputName);
        }


        /// <summary>
        /// Writes to the inner EditText. When this runs from SetupView, before OnResume attaches
        /// the listener, OnInputNameChange is not raised.
        /// </summary>
        protected void SetInputNameText(string text)
        {
            InputName.EditText.Text = text;
        }


        /// <summary>
        /// Sets the hint on the EditText itself rather than on the TextInputLayout.
        /// </summary>
        protected void SetInputNameHint(string text)
        {
            InputName.EditText.Hint = text;
        }


        /// <summary>
        /// Detaching on pause pairs with attaching on resume, so each resume cycle leaves exactly
        /// one subscription and no text events reach a paused fragment.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
            InputName.EditText.AfterTextChanged -= InputName_AfterTextChanged;
        }


        public override void OnResume()
        {
            base.OnResume();
            InputName.EditText.AfterTextChanged += InputName_AfterTextChanged;
        }


        private void InputName_AfterTextChanged(object sender, Android.Text.AfterTextChangedEventArgs e)
        {
            OnInputNameChange(InputName.EditText.Text);
        }


        /// <summary>
        /// Hook for subclasses, called with the full current text after every edit while the
        /// fragment is resumed.
        /// </summary>
        protected virtual void OnInputNameChange(string value)
        {
        }
    }


    public class BleDeviceInitNameFragment : CommonStepNameFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            string deviceTag = Arguments.GetString(Parameters.DeviceTag);
            // The device name is optional. Without it the field starts empty and the activity
            // keeps whatever name it already had.
            string deviceName = Arguments.GetString(Parameters.DeviceName);

            using (Platform platform = new Platform(Activity))
            {
                string deviceDesc = UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1);

                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_name_title), deviceDesc);
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_name_text), deviceDesc);

                // The hint, title and text all use the singular device wording from the same tag.
                SetInputNameHint(string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_name_hint), deviceDesc));
            }

            if (deviceName != null)
            {
                SetInputNameText(deviceName);
                // Needed because setting the text here happens before the change listener is
                // attached, so the activity would otherwise not receive the prefilled name.
                Manager.SetDeviceName(deviceName);
            }
        }


        protected override void OnInputNameChange(string value)
        {
            // Passes each edit straight through, so the activity always holds the latest text,
            // including an empty string.
            Manager.SetDeviceName(value);
        }
    }


    public class BleDeviceInitButtonPressFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        /// <summary>
        /// This step and the release step use fixed strings and need no device tag.
        /// </summary>
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            Title.SetText(Resource.String.manage_bleinit_button_press_title);
            Text.SetText(Resource.String.manage_bleinit_button_press_text);

            SetImageResource(Resource.Drawable.animation_button_first);
        }
    }


    public class BleDeviceInitButtonReleaseFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            Title.SetText(Resource.String.manage_bleinit_button_release_title);
            Text.SetText(Resource.String.manage_bleinit_button_release_text);

            SetImageResource(Resource.Drawable.animation_button_release);
        }
    }


    public class BleDeviceInitBindFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            string deviceTag = Arguments.GetString(Parameters.DeviceTag);

            using (Platform platform = new Platform(Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_bind_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_bind_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
            }

            SetImageResource(Resource.Drawable.animation_reganchor1_pulsing);
        }
    }


    public class BleDeviceInitConfigureFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            string deviceTag = Arguments.GetString(Parameters.DeviceTag);

            using (Platform platform = new Platform(Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_configure_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_configure_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
            }

            SetImageResource(Resource.Drawable.animation_reganchor1_pulsing);
        }
    }


    public class BleDeviceInitDoneFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            string deviceTag = Arguments.GetString(Parameters.DeviceTag);

            using (Platform platform = new Platform(Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_done_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_done_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
            }

            SetImageResource(Resource.Drawable.animation_reganchor3_teardrop);
        }
    }


    public class BleDeviceInitErrorFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            string deviceTag = Arguments.GetString(Parameters.DeviceTag);

            using (Platform platform = new Platform(Activity))
            {
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_error_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_error_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRef1));
            }

            SetImageResource(Resource.Drawable.animation_frame);
        }
    }


    public class BleDeviceInit1YP2ConfigurationFragment : BaseFragment<BleDeviceInitActivity>
    {
        protected override int ViewResourceId { get { return Resource.Layout.view_bleinit_reanchor_1yp2; } }

        /// <summary>
        /// Maps each radio button to a (button, mode) pair: radioIn to (1,0), radioOut to (1,1),
        /// radioIn2 to (2,0) and radioOut2 to (2,1).
        /// </summary>
        protected override void SetupView(View view)
        {
            view.FindViewById<RadioButton>(Resource.Id.radioIn).CheckedChange += (e, args) => CheckedChange(1, 0, args);
            view.FindViewById<RadioButton>(Resource.Id.radioOut).CheckedChange += (e, args) => CheckedChange(1, 1, args);
            view.FindViewById<RadioButton>(Resource.Id.radioIn2).CheckedChange += (e, args) => CheckedChange(2, 0, args);
            view.FindViewById<RadioButton>(Resource.Id.radioOut2).CheckedChange += (e, args) => CheckedChange(2, 1, args);
        }


        /// <summary>
        /// A button being unchecked also raises CheckedChange. Acting only when IsChecked is true
        /// means only the newly selected choice reaches SetButtonConfiguration.
        /// </summary>
        private void CheckedChange(int button, int mode, CompoundButton.CheckedChangeEventArgs args)
        {
            if (args.IsChecked)
                Manager.SetButtonConfiguration(button, mode);
        }
    }


    public class BleDeviceInit1YP2SearchVersionFragment : CommonStepPictureFragment<BleDeviceInitActivity>
    {
        protected override void SetupView(View view)
        {
            base.SetupView(view);

            string deviceTag = Arguments.GetString(Parameters.DeviceTag);

            using (Platform platform = new Platform(Activity))
            {
                // Uses the plural device wording, like the first search step.
                Title.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_1yp_2_configure_title), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRefN));
                Text.Text = string.Format(Activity.Resources.GetString(Resource.String.manage_bleinit_1yp_2_configure_text), UXBleDeviceUtils.GetDeviceString(platform, deviceTag, UXBleDeviceUtils.StringRefN));
            }

            SetImageResource(Resource.Drawable.animation_reganchor2_search);
        }
    }

}
