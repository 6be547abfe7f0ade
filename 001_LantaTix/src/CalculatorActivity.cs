/*
 * Hosts the calculator screen in a portrait-locked activity. It inflates the calculator layout,
 * installs the toolbar as the support action bar under the localized title, and places one
 * CalculatorFragment in the layout's container. The toolbar's home button closes the activity. The
 * configuration-change notification required by IConfigurationManager does nothing here.
 */
using System;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using LantaTix.Common;
using Android.Content.PM;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Android.Views;

namespace LantaTix
{
	[Activity (Theme = "@style/LantaTix",
		ScreenOrientation=ScreenOrientation.Portrait)]
	public class CalculatorActivity : AppCompatActivity, IConfigurationManager
	{
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

			SetContentView (Resource.Layout.calculator_layout);

			Title = Resources.GetString (Resource.String.title_calculator);

			var toolBar = FindViewById<AndroidX.AppCompat.Widget.Toolbar> (Resource.Id.toolbar);
			UXUtils.SetToolbarAsDefaultSupportActionBar (this, toolBar, Title);

			// Adds the fragment only on first creation; a recreated activity keeps its restored
			// one.
			if (savedInstanceState == null) {
				SupportFragmentManager.BeginTransaction ()
					.Add (Resource.Id.calculator_layout, new CalculatorFragment ())
					.Commit ();
			}
		}

		public override bool OnOptionsItemSelected (IMenuItem item)
		{
			if (item.ItemId == Android.Resource.Id.Home) {
				Finish ();
				return true;
			}
			return base.OnOptionsItemSelected (item);
		}

		/// <summary>
		/// Left empty because this activity holds no configuration fields that would need
		/// refreshing.
		/// </summary>
		public void NotifyConfigurationChanged ()
		{
		}
	}
}
