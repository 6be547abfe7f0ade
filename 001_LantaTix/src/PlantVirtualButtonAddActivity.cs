/*
 * Lets the user name and create a new virtual button for a plant. The plant is loaded from the
 * PlantId extra before the views are wired, so Save is only clickable once Plant is set. Saving
 * writes the button, marks the plant for sync, regenerates the plant through LanviVex and then
 * closes the screen.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using LantaTix.Common;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
    [Activity(
        Theme              = "@style/LantaTix",
        ScreenOrientation  = ScreenOrientation.Portrait,
        WindowSoftInputMode = Android.Views.SoftInput.StateHidden | Android.Views.SoftInput.AdjustPan
    )]
    public class PlantVirtualButtonAddActivity : AppCompatActivity
    {
        Button          save;
        EditText        name;

        Toolbar         toolbar;

        public Plant Plant
        {
            get;
            private set;
        }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.PlantVirtualButtonAddActivity);
            await UpdateData();
            SetupUI();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;

                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        void SetupUI()
        {
            toolbar         = FindViewById<Toolbar>(Resource.Id.Toolbar);
            name            = FindViewById<EditText>(Resource.Id.Name);
            // Done on the keyboard only hides it; the button itself is created only by Save.
            name.EditorAction += (sender, e) =>
            {
                if (e.ActionId == ImeAction.Done)
                {
                    UXUtils.HideKeyboard(this, name);
                }
            };
            save        = FindViewById<Button>(Resource.Id.PlantVirtualButtonAddActivitySave);
            save.Click  += HandleSaveClick;

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
            SupportActionBar.Title = Title = 
                    Resources.GetString(Resource.String.virtualButtonsCreateTitle);
        }

        async Task UpdateData()
        {
            using (var db = Platform.GetDatabase(this))
            {
                // The plant is loaded once per instance, and later calls keep it.
                if (Plant == null)
                {
                    Plant = await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
                }
            }
        }

        async void HandleSaveClick(object sender, EventArgs e)
        {
            // An empty name does nothing and leaves the screen open, but a name of only spaces
            // passes this check.
            if (!String.IsNullOrEmpty(name.Text))
            {
                using (var db = Platform.GetDatabase(this))
                {
                    await db.CreateVirtualButtonWithName(Plant.Handle, name.Text);
                    await db.MarkPlantForSync(Plant.Handle);
                }
                // The plant is regenerated after the database block closes, and only then does the
                // screen finish.
                await LanviVex.UpdatePlant(new Platform(this), Plant.Handle);
                Finish();
            }
        }
    }
}
