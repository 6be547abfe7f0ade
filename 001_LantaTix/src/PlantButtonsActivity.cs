/*
 * Three screens manage the buttons stored for one plant. PlantButtonsActivity loads the plant, and
 * the device when a device ID is given, fills ButtonsListAdapter with the plant's buttons and
 * shows an empty overlay when there are none. Its add button opens PlantButtonScanActivity, which
 * launches a scanner and looks the scanned string up among the plant's buttons. It then renames
 * the matching button or creates a new EnOcean button. Tapping a row, when a device is loaded,
 * opens a chooser whose OK result is handed back to this activity's caller. Each database write
 * marks the plant for sync and then calls UpdatePlant.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Content;
using AndroidX.AppCompat.Widget;
using Android.Widget;
using LantaTix.Common;
using AndroidX.RecyclerView.Widget;
using Android.Views;

namespace LantaTix
{
	[Activity (Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class PlantButtonsActivity : AppCompatActivity, ButtonsListAdapter.IButtonsManager
	{
		/// <summary>
		/// Request code for the button chooser. Its OK result is passed straight back to this
		/// activity's caller.
		/// </summary>
		const int RESULT_DEVICE_BUTTON_NUMBER = 1;
		const int RenameRequest = 100;

		ButtonsListAdapter adapter;
		RecyclerView list;
		LinearLayoutManager layoutManager;
		Toolbar toolbar;
		View emptyOverlay;
		PlantDeviceButton selectedButton;

        public Plant Plant { get; private set; }
        public DeviceInfo Device { get; private set; }
        public Common.Device DeviceInstance { get; private set; }

        /// <summary>
        /// OnCreate and the OnResume after it both run UpdateData. Plant is cached after the first
        /// load, so later runs only refresh the button list.
        /// </summary>
        protected override async void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			SetContentView (Resource.Layout.PlantButtonsPage);

			SetupUI ();
			await UpdateData ();
			UpdateUI ();
		}

		protected override async void OnResume ()
		{
			base.OnResume ();
			await UpdateData ();
			UpdateUI ();
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			switch (item.ItemId) {
			case Android.Resource.Id.Home:
				Finish ();
				return true;
			// Only shows the confirmation dialog; this method removes nothing.
			case Resource.Id.menu_remove:
				var dlg = OkCancelDialogFragment.Create (
					this,
					Resource.String.remove_button_title,
					Resource.String.remove_button_text,
					Resource.String.ok, Resource.String.cancel);
				dlg.Show (SupportFragmentManager, "DIALOG");
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}

		protected override async void OnActivityResult (int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);

			// Adds the DeviceChannel extra from this activity's own intent (0 when absent) to the
			// chooser's result, then returns that result and closes.
			if (requestCode == RESULT_DEVICE_BUTTON_NUMBER && resultCode == Result.Ok) {
				data.PutExtra (Parameters.DeviceChannel, this.Intent.GetIntExtra (Parameters.DeviceChannel, 0));
				this.SetResult (Result.Ok, data);
				this.Finish ();
			}
			// Order of steps: save the new name on the selectedButton row, mark the plant for
			// sync, push the plant through UpdatePlant, then clear the selection and reload the
			// list.
			if (requestCode == RenameRequest && resultCode == Result.Ok) {
				var newName = data.GetStringExtra (Parameters.DeviceName);

				using (var db = Platform.GetDatabase (this)) {
					var deviceButton = await db.LoadDeviceButton (selectedButton.Id);
					deviceButton.Name = newName;
					await db.UpdateDeviceButton (deviceButton);

					await db.MarkPlantForSync (Plant.Handle);
				}
				await Common.LanviVex.UpdatePlant (new Platform (this), Plant.Handle, null, null);

				selectedButton = null;

				await UpdateData ();
				UpdateUI ();
			}
		}

		void SetupUI ()
		{
			toolbar = FindViewById<Toolbar> (Resource.Id.toolbar);
			emptyOverlay = FindViewById<View> (Resource.Id.empty_overlay);

			adapter = new ButtonsListAdapter (this);
			layoutManager = new LinearLayoutManager (this);
			list = FindViewById<RecyclerView> (Resource.Id.list);
			list.HasFixedSize = true;
			list.SetLayoutManager (layoutManager);
			list.SetAdapter (adapter);

			var addButton = FindViewById<Google.Android.Material.FloatingActionButton.FloatingActionButton> (Resource.Id.button_add);
			addButton.Click += HandleAddClick;

			FindViewById<TextView> (Resource.Id.empty_text).SetText (Resource.String.no_buttons_yet);

			UXUtils.SetToolbarAsDefaultSupportActionBar (this, toolbar);
		}

		/// <summary>
		/// Plant and the optional device are loaded only on the first call, from the PlantId and
		/// DeviceId extras (0 when missing). DeviceInstance and Device stay null unless DeviceId is
		/// positive. Every call rebuilds the list from scratch, wrapping each stored button in
		/// PlantDeviceButton.
		/// </summary>
		async Task UpdateData ()
		{
			using (var platform = new Platform (this)) {
				using (var db = platform.GetDatabase ()) {
					if (Plant == null) {
						var deviceInstanceId = Intent.GetIntExtra (Parameters.DeviceId, 0);
						Plant = await db.LoadPlant (Intent.GetIntExtra (Parameters.PlantId, 0));
						if (deviceInstanceId > 0) {
							DeviceInstance = await db.LoadDevice (deviceInstanceId);
							Device = Common.LanviVex.GetDevice (platform, DeviceInstance.Tag);
						}
					}
					var buttons = (await db.ListDeviceButtonsByPlant (Plant.Handle))
						.Select (x => new PlantDeviceButton (x, null));

					adapter.Clear ();
					adapter.AddRange (buttons);
				}
			}
		}

		void UpdateUI ()
		{
			if (Plant != null) {
				SupportActionBar.Title = Title = Resources.GetString (Resource.String.new_button_title);
			}
			// The overlay covers the list only when it has no rows.
			emptyOverlay.Visibility = (adapter.ItemCount > 0) ? ViewStates.Gone : ViewStates.Visible;
		}

		void HandleAddClick (object sender, EventArgs e)
		{
			var intent = new Intent (this, typeof (PlantButtonScanActivity));
			intent.PutExtra (Parameters.PlantId, Plant.Id);
			StartActivity (intent);
		}

		/// <summary>
		/// Rows do nothing unless a device was loaded. The chooser gets the plant, device and
		/// button IDs and the ScenarioIndex from this activity's intent (0 when absent).
		/// </summary>
		void ButtonsListAdapter.IButtonsManager.DeviceButtonClick (IDisplayDeviceButton item)
		{
			if (DeviceInstance != null) {
				var intent = new Intent (this, typeof (PlantButtonChooserActivity));
				intent.PutExtra (Parameters.PlantId, Plant.Id);
				intent.PutExtra (Parameters.DeviceId, DeviceInstance.Id);
				intent.PutExtra (Parameters.ButtonId, item.Id);
				intent.PutExtra (Parameters.ScenarioIndex, Intent.GetIntExtra (Parameters.ScenarioIndex, 0));
				StartActivityForResult (intent, RESULT_DEVICE_BUTTON_NUMBER);
			}
		}
	}

	public class ButtonsListAdapter : RecyclerView.Adapter
	{
		public interface IButtonsManager
		{
			void DeviceButtonClick (IDisplayDeviceButton item);
		}

		class DeviceButtonViewHolder : RecyclerView.ViewHolder
		{
			private readonly TextView name;
			private readonly TextView info1;
		    private readonly string ButtonNumberFormat;
            private readonly string ButtonUseCountFormat;

		    public DeviceButtonViewHolder (View itemView) : base (itemView)
			{
				name = itemView.FindViewById<TextView> (Resource.Id.name);
				info1 = itemView.FindViewById<TextView> (Resource.Id.data_info1);
				ButtonNumberFormat = ItemView.Context.Resources.GetString (Resource.String.button_template);
				ButtonUseCountFormat = ItemView.Context.Resources.GetString (Resource.String.button_use_count);
			}

			/// <summary>
			/// Info1 wins when set. Otherwise a ButtonNumber fills the button template, so number 3
			/// gives the template filled with 3. When both are null, the use count is shown
			/// instead, with a null DeviceCount shown as 0.
			/// </summary>
			public void Update (IDisplayDeviceButton item)
			{
				name.Text = item.Name;
				info1.Text = item.Info1 ?? "";
				if (item.ButtonNumber != null || item.Info1 != null) {
					info1.Text = item.Info1 ?? string.Format (ButtonNumberFormat, item.ButtonNumber);
				} else {
					info1.Text = string.Format (ButtonUseCountFormat, item.DeviceCount.GetValueOrDefault());
				}
				info1.Visibility = ViewStates.Visible;
			}
		}

		readonly IButtonsManager manager;
        readonly System.Collections.Generic.List<IDisplayDeviceButton> items;

        public ButtonsListAdapter (IButtonsManager manager)
		{
			this.manager = manager;
			this.items = new System.Collections.Generic.List<IDisplayDeviceButton> ();
		}

		public override int ItemCount { get { return items.Count; } }

		public override RecyclerView.ViewHolder OnCreateViewHolder (ViewGroup parent, int viewType)
		{
			var view = LayoutInflater.From (parent.Context).Inflate (Resource.Layout.PlantButtonsItem, parent, false);
			var vh = new DeviceButtonViewHolder (view);
			// The position is read at click time, so a recycled holder reports its current row. A
			// position of -1 means the holder has no row right now, and the click is ignored.
			view.Click += (object sender, EventArgs evt) => {
				if (vh.AdapterPosition != -1) {
					manager.DeviceButtonClick (this.items [vh.AdapterPosition]);
				}
			};
			return vh;
		}

		public override void OnBindViewHolder (RecyclerView.ViewHolder holder, int position)
		{
			var dvh = holder as DeviceButtonViewHolder;
			if (dvh != null) {
				dvh.Update (items [position]);
			}
		}

		/// <summary>
		/// Each change notifies the whole data set, so Clear followed by AddRange rebinds twice.
		/// </summary>
		public void Clear ()
		{
			this.items.Clear ();
			NotifyDataSetChanged ();
		}

		public void AddRange (System.Collections.Generic.IEnumerable<IDisplayDeviceButton> items)
		{
			foreach (var item in items) {
				this.items.Add (item);
			}
			NotifyDataSetChanged ();
		}
	}

	[Activity (Theme = "@style/LantaTix", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class PlantButtonScanActivity : AppCompatActivity
	{
		const int RESULT_SCAN = 1;

		Button scan;
		Button next;
		View step1;
		View step2;
		View warn;
		EditText name;
		Toolbar toolbar;
		/// <summary>
		/// Scanned string kept from the scanner's result until Next saves it.
		/// </summary>
		string enoceanData;
        /// <summary>
        /// Button count when the screen opened. The suggested name uses one more: with 4 stored
        /// buttons, the default name is the template filled with 5.
        /// </summary>
        int buttonsCount;

        public Plant Plant { get; private set; }
        public DeviceButton ExistingDeviceButton { get; private set; }

        protected override async void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			SetContentView (Resource.Layout.PlantScanButtonPage);

			SetupUI ();
			await UpdateData ();
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			switch (item.ItemId) {
			case Android.Resource.Id.Home:
				Finish ();
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}

		protected override async void OnActivityResult (int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
		{
			base.OnActivityResult (requestCode, resultCode, data);

			// Reads the scanner's SCAN_RESULT extra. If the plant already has a button with that
			// data, its name is filled in for renaming; otherwise a numbered default name is used.
			// The screen then moves from step 1 to step 2 and shows the name field and Next.
			if (requestCode == RESULT_SCAN && resultCode == Result.Ok) {
				enoceanData = data.GetStringExtra ("SCAN_RESULT");
				using (var db = Platform.GetDatabase (this)) {
					ExistingDeviceButton = await db.LoadDeviceButtonByPlantAndData (Plant.Handle, enoceanData);
				}
				if (ExistingDeviceButton != null) {
					name.Text = ExistingDeviceButton.Name;
				} else {
					name.Text = string.Format (this.Resources.GetString (Resource.String.button_template), buttonsCount + 1);
				}
				scan.Visibility = ViewStates.Gone;
				next.Visibility = ViewStates.Visible;
				name.Visibility = ViewStates.Visible;
				step1.Visibility = ViewStates.Gone;
				step2.Visibility = ViewStates.Visible;
			}
		}

		void SetupUI ()
		{
			toolbar = FindViewById<Toolbar> (Resource.Id.toolbar);
			scan = FindViewById<Button> (Resource.Id.button_scan);
			scan.Click += HandleScanClick;
			next = FindViewById<Button> (Resource.Id.button_next);
			next.Click += HandleNextClick;
			name = FindViewById<EditText> (Resource.Id.name);
			warn = FindViewById<View> (Resource.Id.warn);
			step1 = FindViewById<View> (Resource.Id.step1);
			step2 = FindViewById<View> (Resource.Id.step2);

			UXUtils.SetToolbarAsDefaultSupportActionBar (this, toolbar);

			SupportActionBar.Title = Title = this.Resources.GetString (Resource.String.add_new_button_title);
		}

		/// <summary>
		/// Plant and the button count are loaded once and are not refreshed later on this screen.
		/// </summary>
		async Task UpdateData ()
		{
			using (var platform = new Platform (this)) {
				using (var db = platform.GetDatabase ()) {
					if (Plant == null) {
						Plant = await db.LoadPlant (Intent.GetIntExtra (Parameters.PlantId, 0));
						buttonsCount = await db.GetDeviceButtonsByPlantCount (Plant.Handle);
					}
				}
			}
		}

		/// <summary>
		/// The warning is hidden at the start of each attempt. If the scan screen cannot be
		/// started, the scan button is disabled and the warning is shown.
		/// </summary>
		void HandleScanClick (object sender, EventArgs e)
		{
			warn.Visibility = ViewStates.Gone;
			var intent = new Intent (this, typeof (ScanActivity));
			try {
				StartActivityForResult (intent, RESULT_SCAN);
			} catch {
				scan.Enabled = false;
				warn.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Renames the matched button or creates a new EnOcean button from the scanned data. It
		/// then marks the plant for sync and calls UpdatePlant before closing.
		/// </summary>
		async void HandleNextClick (object sender, EventArgs e)
		{
			using (var db = Platform.GetDatabase (this)) {
				if (ExistingDeviceButton != null) {
					ExistingDeviceButton.Name = name.Text;
					await db.UpdateDeviceButton (ExistingDeviceButton);
				} else {
					await db.CreateEnoceanButton (enoceanData, name.Text, Plant.Handle);
				}
				await db.MarkPlantForSync (Plant.Handle);
				await Common.LanviVex.UpdatePlant (new Platform (this), Plant.Handle, null, null);
			}
			Finish ();
		}
	}
}
