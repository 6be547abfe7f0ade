/*
 * Builds the menu entries a platform shows: the fixed main and settings arrays are filtered by
 * each item's platform and sign-in rules, then projected into fresh items whose titles are
 * localized through the platform. The integer constants are the item ids that callers compare
 * against.
 */
using System.Collections.Generic;
using System.Linq;

namespace LantaTix.Common
{
	public static class Menu
	{
		public const int ItemNews = 1;
		
		public const int ItemProducts = 2;
		
		public const int ItemConfigure = 3;
		
		public const int ItemLoginRegister = 4;

		public const int ItemLogout = 5;
		
		public const int ItemCalculator = 6;
		
		public const int ItemVersion = 7;
		
		public const int ItemPrivacyPolicy = 8;

		#region Static members
		
		/// <summary>
		/// The query is deferred, so the filter, including the authentication check, and the
		/// localization run again each time the result is enumerated. A copy carries only Id,
		/// Title, Icon and IsTopLevel, so Text and the visibility flags take their defaults and
		/// HasText is false on it.
		/// </summary>
		public static IEnumerable<Item> GetMainItems(IFinderPlatform platform)
		{
			return mainItems
						.Where(x => x.IsIncludedByPlatform(platform))
						.Select(x => new Item() //NOTE: Make a copy of the item because localizations might differ from platform to platform
						{
							Id = x.Id,
							Title = platform.GetLocalizedString(x.Title),
							Icon = x.Icon,
							IsTopLevel = x.IsTopLevel
						});
		}
		
		/// <summary>
		/// Same deferred filter and copy as GetMainItems, over the settings array.
		/// </summary>
		public static IEnumerable<Item> GetSettingsItems(IFinderPlatform platform)
		{
			return settingsItems
						.Where(x => x.IsIncludedByPlatform(platform))
						.Select(x => new Item() //NOTE: Make a copy of the item because localizations might differ from platform to platform
						{
							Id = x.Id,
							Title = platform.GetLocalizedString(x.Title),
							Icon = x.Icon,
							IsTopLevel = x.IsTopLevel
						});
		}
		
		#endregion
		
		#region Declarations
		
		public class Item
		{
			/// <summary>
			/// Unless an initializer says otherwise, an item is enabled on both platforms and
			/// top-level.
			/// </summary>
			public Item()
			{
				IsEnabledInAndroid = true;
				IsEnabledInIOS = true;
				IsTopLevel = true;
			}

			public int Id { get; set; }
			
			public string Title { get; set; }
			
			public string Text { get; set; }

			public string Icon { get; set; }

			public bool IsEnabledInAndroid { get; set; }
			
			public bool IsEnabledInIOS { get; set; }
			
			public bool IsTopLevel { get; set; }
			
			public bool ShowOnlyIfAnonymous { get; set; }
			
			public bool ShowOnlyIfAuthenticated { get; set; }
			
			public bool HasText => (this.Text != null);

			/// <summary>
			/// Platform names are matched exactly against "ANDROID" and "IOS", and any other name
			/// passes both platform checks. ShowOnlyIfAnonymous is tested first, so with both flags
			/// set the item shows only to anonymous clients.
			/// </summary>
			public bool IsIncludedByPlatform(IFinderPlatform platform)
			{
				if (!this.IsEnabledInAndroid && platform.Name == "ANDROID") return false;
				if (!this.IsEnabledInIOS && platform.Name == "IOS") return false;

				var isAuthenticated = platform.ClientIsAuthenticated;

				if (this.ShowOnlyIfAnonymous) return !isAuthenticated;
				if (this.ShowOnlyIfAuthenticated) return isAuthenticated;

				return true;
			}
		}
		
		#endregion
		
		#region Objects
		
		private static readonly Item[] mainItems =
		{
			new Item() { Id = ItemNews, Title = "main_menu_finder_news", Icon = "news_icon" },
			new Item() { Id = ItemProducts, Title = "main_menu_finder_products", Icon = "products_icon" },
			new Item() { Id = ItemConfigure, Title = "main_menu_configure", Icon = "configuration_icon" }
		};
		
		/// <summary>
		/// Logout appears only when the client is authenticated.
		/// </summary>
		private static readonly Item[] settingsItems =
		{
			new Item() { Id = ItemVersion, Title = "settings_version" },
			new Item() { Id = ItemPrivacyPolicy, Title = "action_privacy_policy" },
			new Item() { Id = ItemLogout, Title = "action_logout", ShowOnlyIfAuthenticated = true }
		};
		
		#endregion
	}
}
