using Android.App;
using Android.OS;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using System.Threading.Tasks;

namespace LantaTix
{
    /// <summary>
    /// A plant's own screen: its parts by kind, through the same view model and adapter the
    /// filtered part screens use.
    /// </summary>
    [Activity(Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class PlantPartsActivity : BaseActivity
    {
        PlantPartsViewModel viewModel;
        PlantPartsListAdapter adapter;
        RecyclerView list;

        public Common.Plant Plant { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.PartialPlantParts);

            viewModel = new PlantPartsViewModel(this);
            SetupUI();
        }

        protected override async void OnResume()
        {
            base.OnResume();

            await UpdateData();
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void SetupUI()
        {
            base.SetupUI();

            adapter = new PlantPartsListAdapter(this, viewModel);

            list = FindViewById<RecyclerView>(Resource.Id.list);
            list.HasFixedSize = true;
            list.SetLayoutManager(new LinearLayoutManager(this));
            list.SetAdapter(adapter);

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, FindViewById<Toolbar>(Resource.Id.action_toolbar));
        }

        private async Task UpdateData()
        {
            using (var p = new Platform(this))
            {
                using (var db = p.GetDatabase())
                {
                    Plant = Plant ?? await db.LoadPlant(Intent.GetIntExtra(Parameters.PlantId, 0));
                }
            }

            SupportActionBar.Title = Title = Plant.Name;
            await viewModel.UpdateItems.Execute(Plant.Handle);
        }
    }
}
