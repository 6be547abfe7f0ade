/*
 * Lists the handover requests made for one plant and lets the user start a new one. Each OnResume
 * loads the plant from the local database and refreshes the plant and its share requests from the
 * server through LanviVex. It then reloads both from the database and updates the header, share
 * button and list. A failed refresh sets networkError, keeps the requests loaded earlier and
 * changes the header and button. The share button opens PlantShareActivity, prefilled from the
 * most recently updated request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Widget;
using Android.Views;

using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;

using Square.Picasso;

using LantaTix.Common;

using Toolbar = AndroidX.AppCompat.Widget.Toolbar;


namespace LantaTix
{
    [Activity(Theme = "@style/LantaTix", ScreenOrientation=ScreenOrientation.Portrait)]
    public class PlantSharingActivity : BaseActivity
    {
        /// <summary>
        /// Loaded again by UpdateData after a successful server refresh; UpdateUI reads its IsOwner
        /// and CanHandover flags.
        /// </summary>
        public Plant Plant { get; private set; }

        private Toolbar toolbar;
        private RecyclerView list;
        private LinearLayoutManager layoutManager;
        private PlantsSharedAdapter adapter;
        private Button share;

        /// <summary>
        /// Filtered requests from the last successful refresh; null until a refresh succeeds.
        /// </summary>
        private IList<PlantShared> plantsShared;
        /// <summary>
        /// Result of the last refresh; it picks the header text and hides the share button.
        /// </summary>
        bool networkError = false;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.PlantSharing);

            SetupUI();
        }

        /// <summary>
        /// ShowBusy and HideBusy bracket the database and network work, and UpdateUI runs only
        /// after the busy state is cleared.
        /// </summary>
        protected override async void OnResume()
        {
            base.OnResume();
            ShowBusy();
            await UpdateData();
            HideBusy();
            UpdateUI();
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

        protected override void SetupUI()
        {
            base.SetupUI();

            toolbar = this.FindViewById<Toolbar>(Resource.Id.toolbar);

            adapter = new PlantsSharedAdapter(this);
            layoutManager = new LinearLayoutManager(this);
            list = this.FindViewById<RecyclerView>(Resource.Id.share_list);
            list.HasFixedSize = true;
            list.AddItemDecoration(new DividerItemDecoration(this, layoutManager.Orientation));
            list.SetLayoutManager(layoutManager);
            list.SetAdapter(adapter);

            share = this.FindViewById<Button>(Resource.Id.share_plant_btn);
            share.Click += HandleShareClick;

            UXUtils.SetToolbarAsDefaultSupportActionBar(this, toolbar);
        }

        private void UpdateUI()
        {
            if (this.Plant != null)
            {
                SupportActionBar.Title = Title = this.Plant.Name;
                // A network error takes priority over the owner header, and non-owners get an
                // empty header.
                if (networkError)
                {
                    var header = this.FindViewById<TextView>(Resource.Id.header);
                    header.SetText(Resource.String.network_error_title);
                }
                else if (this.Plant.IsOwner)
                {
                    var header = this.FindViewById<TextView>(Resource.Id.header);
                    header.SetText(Resource.String.plant_sharing_header);
                }
                else
                {
                    this.FindViewById<TextView>(Resource.Id.header).Text = string.Empty;
                }
                // The share button is hidden after a failed refresh, even if the stored plant
                // allows a handover.
                UXUtils.SetVisible(share, this.Plant.CanHandover && !networkError);
            }

            // An empty or missing list leaves the adapter as it was and skips HideEmpty, so the
            // button keeps its first-share text.
            if (this.plantsShared != null && this.plantsShared.Count > 0)
            {
                this.adapter.SetItems(this.plantsShared);
                this.HideEmpty();
                this.share.SetText(Resource.String.share_plant_again);
            }
        }

        private async Task UpdateData()
        {
            // Read before the database work and compared with RecipientEmail below exactly as
            // stored, with no trimming or case folding.
            var email = LanviVex.Configuration.UserEmail;
            using (var platform = new Platform(this))
            using (var db = platform.GetDatabase())
            {
                this.Plant = await db.LoadPlant(this.Intent.GetIntExtra(Parameters.PlantId, 0));

                // The two server calls run in order, and the shares are checked only if the plant
                // refresh succeeded. Either failure ends the method before Plant is reloaded and
                // the list rebuilt.
                var r1 = await LanviVex.UpdatePlant(platform, this.Plant.Handle);
                bool error = !r1.IsSuccess;
                if (!error)
                {
                    var r2 = await LanviVex.CheckPlantsShared(platform, this.Plant.Handle);
                    error = !r2.IsSuccess;
                }

                this.networkError = error;
                if (error)
                {
                    return;
                }

                // Loaded again after the server calls, so the flags UpdateUI reads come from the
                // database as it stands after the refresh.
                this.Plant = await db.LoadPlant(this.Intent.GetIntExtra(Parameters.PlantId, 0));

                var ps = await db.ListPlantsShared(this.Plant.Handle);
                // Disabled requests are hidden from the list, and so are requests addressed to the
                // current user unless the list was opened for the user's own account.
                var mine = this.Intent.GetBooleanExtra(Parameters.RecipientIsMyYesly, false);
                // ToArray stores the filtered result, so later reads do not run the query again.
                this.plantsShared = ps
                    .Where(x => x.Status != "DISABLED" && (x.RecipientEmail != email || mine))
                    .ToArray();
            }
        }

        /// <summary>
        /// Passes the plant id and, when requests exist, prefills the recipient from the most
        /// recently updated one. The recipient fields are made read-only if any request was
        /// accepted. Example: a PENDING request to A updated today and an ACCEPTED one to B from
        /// last week give A's details with read-only on.
        /// </summary>
        private void HandleShareClick(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(PlantShareActivity));
            intent.PutExtra(Parameters.PlantId, this.Plant.Id);
            if (this.plantsShared != null)
            {
                // In descending order by a nullable date, requests with no LastUpdate come last.
                var recipient = this.plantsShared.OrderByDescending(x => x.LastUpdate).FirstOrDefault(x => x.Status != "DISABLED");
                var last = this.plantsShared.OrderByDescending(x => x.LastUpdate).FirstOrDefault(x => x.Status == "ACCEPTED");
                if (recipient != null)
                {
                    intent.PutExtra(Parameters.RecipientEmail, recipient.RecipientEmail);
                    intent.PutExtra(Parameters.RecipientGivenName, recipient.RecipientGivenName);
                    intent.PutExtra(Parameters.RecipientLastName, recipient.RecipientLastName);
                    intent.PutExtra(Parameters.RecipientIsReadOnly, last != null);
                }
            }

            StartActivity(intent);
        }

        /// <summary>
        /// Keeps its own list of rows, which only SetItems fills.
        /// </summary>
        class PlantsSharedAdapter : RecyclerView.Adapter
        {
            private readonly PlantSharingActivity manager;
            private readonly List<PlantShared> items;

            public PlantsSharedAdapter(PlantSharingActivity manager)
            {
                this.manager = manager;
                this.items = new List<PlantShared>();
            }

            public override int ItemCount 
            { 
                get { return items.Count; } 
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.PlantShared, parent, false);
                var vh = new PlantSharedViewHolder(view);
                view.Click += (sender, evt) =>
                {
                    var pos = vh.AdapterPosition;
                };
                return vh;
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                var vh = holder as PlantSharedViewHolder;
                if (vh != null)
                {
                    vh.Update(this.items[position]);
                }
            }

            /// <summary>
            /// Replaces all rows and redraws the whole list, with no per-item change notifications.
            /// </summary>
            public void SetItems(IEnumerable<PlantShared> items)
            {
                this.items.Clear();
                this.items.AddRange(items);
                NotifyDataSetChanged();
            }
        }

        /// <summary>
        /// Looks up the row views and loads the three status format strings once per holder,
        /// because holders are reused across rows.
        /// </summary>
        class PlantSharedViewHolder : RecyclerView.ViewHolder
        {
            readonly View view;
            readonly TextView name;
            readonly TextView description;
            readonly TextView info1;
            readonly TextView info2;
            readonly ImageView icon;

            readonly string pendingFmt;
            readonly string acceptedFmt;
            readonly string rejectedFmt;

            public PlantSharedViewHolder(View itemView) : base(itemView)
            {
                this.view = itemView;
                this.name = itemView.FindViewById<TextView>(Resource.Id.name);
                this.description = itemView.FindViewById<TextView>(Resource.Id.description);
                this.info1 = itemView.FindViewById<TextView>(Resource.Id.info_1);
                this.info2 = itemView.FindViewById<TextView>(Resource.Id.info_2);
                this.icon = itemView.FindViewById<ImageView>(Resource.Id.icon);

                this.pendingFmt = itemView.Resources.GetString(Resource.String.shared_pending_fmt);
                this.acceptedFmt = itemView.Resources.GetString(Resource.String.shared_accepted_fmt);
                this.rejectedFmt = itemView.Resources.GetString(Resource.String.shared_rejected_fmt);

                // The icon and the second info line are hidden once here, and Update never shows
                // them.
                UXUtils.SetVisible(this.icon, false);
                UXUtils.SetVisible(this.info2, false);
            }

            /// <summary>
            /// A null LastUpdate leaves info1 empty. Any status other than the three
            /// cases leaves info1 with the text from the previous item bound to this recycled
            /// holder.
            /// </summary>
            public void Update(PlantShared item)
            {
                this.name.Text = item.RecipientGivenName + " " + item.RecipientLastName;
                this.description.Text = item.RecipientEmail;

                if (!item.LastUpdate.HasValue)
                {
                    info1.Text = string.Empty;
                    return;
                }

                var d = item.LastUpdate.Value;
                switch (item.Status)
                {
                    case "PENDING":
                        // Each format receives the short date and the short time of LastUpdate as
                        // its two arguments.
                        info1.Text = string.Format(this.pendingFmt, d.ToShortDateString(), d.ToShortTimeString());
                        break;
                    case "ACCEPTED":
                        info1.Text = string.Format(this.acceptedFmt, d.ToShortDateString(), d.ToShortTimeString());
                        break;
                    case "REJECTED":
                        info1.Text = string.Format(this.rejectedFmt, d.ToShortDateString(), d.ToShortTimeString());
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
