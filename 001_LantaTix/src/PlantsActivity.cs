/*
 * Lists the user's plants and syncs them with the cloud before each display. OnResume calls
 * UpdateUI, which syncs, loads the plants, creates a default first plant if there are none, and
 * sets a fresh adapter. The add button opens CommonRenameActivity with a new-plant flag, and an OK
 * result creates a plant with the entered name or a numbered default, then syncs again. Tapping a
 * row opens PlantPartsActivity for that plant.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.FloatingActionButton;
using LantaTix.Common;
using System.Collections.Generic;
using System.Threading.Tasks;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace LantaTix
{
	[Activity(Theme = "@style/LantaTix", ScreenOrientation = ScreenOrientation.Portrait)]
	public class PlantsActivity : BaseActivity
	{
		#region private members

		/// <summary>
		/// Identifies the rename screen's result in OnActivityResult.
		/// </summary>
		private const int NewPlantRequest = 100;
		private RecyclerView list;
		private LinearLayoutManager layoutManager;

		#endregion

		#region activity lifecycle

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.plants_action);
			Title = Resources.GetString(Resource.String.action_plants);
			var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
			UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar, Title);
			SetupUI();
		}

		protected override void SetupUI()
		{
			base.SetupUI();

			layoutManager = new LinearLayoutManager(this);
			list = FindViewById<RecyclerView>(Resource.Id.mainList);
			list.HasFixedSize = true;
			list.SetLayoutManager(layoutManager);
			FindViewById<FloatingActionButton>(Resource.Id.buttonAdd).Click += AddClick;
		}

		protected override async void OnResume()
		{
			base.OnResume();
			await UpdateUI();
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home)
			{
				Finish();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Only an OK result for this request creates a plant; a cancelled rename does nothing.
			if ((requestCode == NewPlantRequest) && (resultCode == Result.Ok))
			{
				// create new plant
				ShowBusy();
				using (var db = Platform.GetDatabase(this))
				{
					// The default number is the current plant count plus one. For example, with
					// two plants stored, the default name is formatted with 3.
					var newPlantId = await db.GetPlantsCount() + 1;
					var plantName = string.IsNullOrWhiteSpace(data.GetStringExtra(Parameters.DeviceName))
					    ? string.Format(Resources.GetString(Resource.String.default_plant_name), newPlantId)
					    : data.GetStringExtra(Parameters.DeviceName);
					await db.CreatePlant(null, plantName);
					// Syncing right after the insert pushes the new local plant out through
					// SyncPlants.
					await SyncPlants();
					HideBusy();
				}
			}
		}

		#endregion

		#region user interface

		private async Task UpdateUI()
		{
			ShowBusy(0);

			await SyncPlants();
			using (var db = Platform.GetDatabase(this))
			{
				var plants = await db.ListPlants();
				// automatically create a first plant to add devices to
				if (plants.Count == 0)
				{
					await db.CreatePlant(null, string.Format(Resources.GetString(Resource.String.default_plant_name), 1));
					await SyncPlants();
					plants = await db.ListPlants();
				}
				// A new adapter is set on every refresh, holding the list snapshot just loaded.
				list.SetAdapter(new PlantListAdapter(this, plants));
			}

			HideBusy();
		}

		#endregion

		#region plant list container

		private class PlantListAdapter : RecyclerView.Adapter
		{
			private readonly PlantsActivity activity;
			private readonly IList<Plant> items;

			public PlantListAdapter(PlantsActivity activity, IList<Plant> items)
			{
				this.activity = activity;
				this.items = items;
			}

			public override int ItemCount => items.Count;

			public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
			{
				var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.plant_item, parent, false);
				var vh = new PlantViewHolder(view);
				// The position is read at click time rather than bind time, so a recycled holder
				// opens the plant it currently shows.
				view.Click += (sender, evt) => activity.ShowPlant(items[vh.AdapterPosition]);
				return vh;
			}

			public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
			{
				if (holder is PlantViewHolder vh)
				{
					vh.Update(items[position]);
				}
			}
		}

		private class PlantViewHolder : RecyclerView.ViewHolder
		{
			private readonly TextView title;
			private readonly View divider;

			public PlantViewHolder(View itemView) : base(itemView)
			{
				title = itemView.FindViewById<TextView>(Resource.Id.titleText);
				divider = itemView.FindViewById<View>(Resource.Id.divider);
			}

			public void Update(Plant item)
			{
				title.Text = item.Name;
			}
		}

		#endregion

		#region private methods

		private void AddClick(object sender, System.EventArgs e)
		{
			var intent = new Intent(this, typeof(CommonRenameActivity));
			intent.PutExtra("IS-NEW-PLANT", true);
			StartActivityForResult(intent, NewPlantRequest);
		}

		/// <summary>
		/// First LanviVex.CheckPlantUpdates runs, then plants are listed with the flag true and
		/// LanviVex.UpdatePlant is awaited for each one in turn.
		/// </summary>
		private async Task SyncPlants() // accounts for local changes and changes on the cloud
		{
			using (var platform = new Platform(this))
			{
				await LanviVex.CheckPlantUpdates(platform);
				var plants = new List<Plant>();
				using (var db = platform.GetDatabase())
				{
					plants = await db.ListPlants(true);
				}
				foreach (var plant in plants)
				{
					await LanviVex.UpdatePlant(platform, plant.Handle);
				}
			}
		}

		private void ShowPlant(Plant plant)
		{
			// Only the plant's Id is passed; the next screen looks up the rest itself.
			var intent = new Intent(this, typeof(PlantPartsActivity));
			intent.PutExtra(Parameters.PlantId, plant.Id);
			StartActivity(intent);
		}

		#endregion
	}
}
