using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using System.Threading;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LantaTix.Common
{
    public static partial class LanviVex
    {
		public const string PlatformAndroid = "ANDROID";
        public const string PlatformIOS = "IOS";

		public const string ErrorGeneric = "ERROR";
		public const string ErrorNetwork = "NETWORK-ERROR";
		public const string ErrorServer = "SERVER-ERROR";
		public const string ErrorUserIsAnonymous = "USER-IS-ANONYMOUS";
		public const string ErrorUserAlreadyExists = "USER-ALREADY-EXISTS";

		public static readonly string[] ConfiguredLanguages = {"en", "cs", "de", "es", "fr", "hu", "it", "pt", "nl", "pl", "ro", "ru", "sl"};
		public static readonly string GoogleOAuthClientId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";
		public static readonly IList<string> FacebookScopes = new[] { "public_profile", "email" };
		public static int FinderBluetoothManufacturerId = 1377;
		public static int EnoceanBluetoothManufacturerId = 986;

		public static readonly Uri AppsBase = new Uri(Environment.GetEnvironmentVariable("LANTATIX_APPS_BASE") ?? "https://apps.iot.vendor.example/");
		public static readonly Uri AuthBase = new Uri(Environment.GetEnvironmentVariable("LANTATIX_AUTH_BASE") ?? "https://accounts.iot.vendor.example/");
	
		
		private static FinderDatabase database;

		internal static FinderDatabase GetDatabase()
		{
			if (database == null) {
				throw new InvalidOperationException ("database not yet initialized");
			}
			return database;
		}

		public static FinderDatabase GetDatabase (string databasePath, string lang)
		{
			if (database == null) {
				var connection = new SQLiteAsyncConnection(databasePath);
                // determine the current database schema version number and
                // upgrade schema as needed
                Configuration config;
                try {
                    var c = connection.GetConnection ();
                    using(c.Lock()){
                        config = c.Query<Configuration> ("SELECT * FROM configuration").SingleOrDefault ();
                    }
                } catch {
                    config = null;
                }

                database = new FinderDatabase (connection);
                database.UpgradeSchema (config, lang);
			}

			return database;
		}

		public static string GetConfiguredLanguage(string wantedLanguage)
		{
			if (!ConfiguredLanguages.Contains(wantedLanguage)) {
				return "en";
			}

			return wantedLanguage;
		}

		public static bool IsAuthenticated {
			get { 
				return HasConfiguration && Configuration.MobileToken != null;
			}
		}
		public static bool HasConfiguration{
			get {
				return database != null && database.Configuration != null;
			}
		}
		
		public static int? UserId {
			get { 
				if (HasConfiguration && Configuration.UserId > 0) {
					return Configuration.UserId;
				}
				return null;
			}
		}

		public static Configuration Configuration {
			get {
				if (database == null) {
						throw new InvalidOperationException ("database not yet initialized");
				}
				return database.Configuration;
			}
		}

		/// <summary>
		/// Returns a url pointing to the news list of the app, translated to the configured 
		/// language.
		/// </summary>
		public static string GetNewsUrl ()
		{
			var lang = Configuration.UserLanguage;
			switch (lang) {
				case "it": return "https://www.vendor.example/it/italy/reports";
				case "de": return "https://www.vendor.example/de/germany/reports";
				case "es": return "https://www.vendor.example/es/worldwide/reports";
				case "fr": return "https://www.vendor.example/fr/france/reports";
				case "pt": return "https://www.vendor.example/pt-br/portugal/reports";
				case "ro": return "https://www.vendor.example/ro/romania/reports";
				case "pl": return "https://www.vendor.example/pl/poland/reports";
				case "hu": return "https://www.vendor.example/hu/hungary/reports";
				default: return "https://www.vendor.example/en/worldwide/reports";
			}
		}	

		/// <summary>
		/// Returns a url pointing to the mobile product family of marketing website, translated to the configured 
		/// language.
		/// </summary>
		public static string GetProductsUrl ()
		{
			var lang = Configuration.UserLanguage;
			return string.Format ("https://www.vendor.example/{0}/mobile/families", lang);
		}

		public static string GetPrivacyPolicyUrl ()
		{
			var lang = Configuration.UserLanguage;
			switch (lang) {
			    case "de": return "https://www.vendor.example/de/deutschland/datenschutzerklarung-apps/";
                case "es": return "https://www.vendor.example/es/espana/politica-de-privacidad-app/";
			    case "fr": return "https://www.vendor.example/fr/france/politique-de-confidentialite-de-lapplication/";
			    case "hu": return "https://www.vendor.example/hu/magyarorszag/apps-privacy-policy/";
			    case "it": return "https://www.vendor.example/it/italia/privacy-policy-app/";
			    case "nl": return "https://www.vendor.example/nl/nederland/apps-privacy-policy/";
			    case "pl": return "https://www.vendor.example/pl/polska/apps-privacy-policy/";
			    case "pt": return "https://www.vendor.example/pt/brasil/politica-de-privacidade-app/";
			    case "ro": return "https://www.vendor.example/ro/romania/apps-privacy-policy/";
			    case "cs": return "https://www.vendor.example/cs/ceska-republika/apps-privacy-policy/";
			    case "sl": return "https://www.vendor.example/sl/slovenija/apps-privacy-policy/";
			    default: return "https://www.vendor.example/en/worldwide/apps-privacy-policy/";
			}
		}

		public static async Task<ApiResult1> UpdateConfigurationsFromCloud(IFinderPlatform platform)
		{
			if (!platform.ClientIsAuthenticated) {
				throw new InvalidOperationException ("client not authenticated");
			}

			try {
				var uri = new Uri (AppsBase, "device-configurations?token=" + Configuration.MobileToken);
				var res = await platform.SendApiRequest (uri, "GET", null);
				if (res.IsValidString) {
					var values = JObject.Parse (res.PayloadAsString) ["device_configurations"];
					if (values != null) {
						foreach(var value in values)
						{
							await database.UpdateDeviceConfiguration (DeviceConfiguration.Create ((JObject)value));
						}
						return new ApiResult1(res);
					}
				}
				return new ApiResult1(res, ErrorServer);
			} catch (Exception x) {
				platform.Error("LanviVex: exception during device configuration cloud load", x, new object[0]);
				return new ApiResult1(x, ErrorNetwork);
			}
		}

		public static async Task<ApiResult1> UpdateSharedConfigurationsFromCloud(IFinderPlatform platform)
		{
			if (!platform.ClientIsAuthenticated) {
				throw new InvalidOperationException ("client not authenticated");
			}

			try {
				var uri = new Uri (AppsBase, "device-configurations-shared?token=" + Configuration.MobileToken);
				var res = await platform.SendApiRequest (uri, "GET", null);
				if (res.IsValidString) {
					var values = JObject.Parse (res.PayloadAsString) ["device_configurations_shared"];
					if (values != null) {
						foreach(var value in values)
						{
							await database.UpdateDeviceConfigurationShared (DeviceConfigurationShared.Create ((JObject)value));
						}
						return new ApiResult1(res);
					}
				}
				return new ApiResult1(res, ErrorServer);
			} catch (Exception x) {
				platform.Error("LanviVex: exception during shared device configuration cloud load", x, new object[0]);
				return new ApiResult1(x, ErrorNetwork);
			}			
		}

		public static async Task<DeviceConfiguration> SaveConfiguration(IFinderPlatform platform, DeviceConfiguration dc)
		{
			if (platform.ClientIsAuthenticated) {
				dc.UserId = Configuration.UserId;
			}

			dc = await database.UpdateDeviceConfiguration (dc);

			if (platform.ClientIsAuthenticated) {
				try {
					var data = new Dictionary<string, object>{
						{ "token", Configuration.MobileToken },
						{ "device.Id", dc.Id },
						{ "device.UserId", dc.UserId },
						{ "device.Tag", dc.Tag },
						{ "device.Name", dc.Name },
						{ "device.Data",Convert.ToBase64String(dc.Data) },
						{ "device.LastUpdate", dc.LastSave },
					};

					if (dc.OriginId != null) {
						data.Add ("device.OriginId", dc.OriginId.Value);
						data.Add ("device.OriginUserId", dc.OriginUserId.Value);
					}

					var uri = new Uri (AppsBase, "device-configurations");
					await platform.SendApiRequest (uri, "POST", data);
					platform.DownloadString (new Uri (AppsBase, "device-configurations"), "POST", data);

					dc.IsCloud = true;
					dc = await database.UpdateDeviceConfiguration (dc);					
				} catch (Exception x) {
					platform.Error("LanviVex: exception during device configuration cloud save {0}", x, new object[]{ dc });
					dc.IsCloud = false;
					dc = await database.UpdateDeviceConfiguration (dc);
					return null;
				}
			}

			return dc;
		}

		public static async Task<ApiResult1> DeleteConfiguration(IFinderPlatform platform, DeviceConfiguration dc)
		{
			if (platform.ClientIsAuthenticated) {
				if (dc.UserId > 0) {
					try {
						var data = new Dictionary<string, object>{
							{ "token", Configuration.MobileToken },
							{ "device.Id", dc.Id},
							{ "device.UserId", dc.UserId},
							{ "device.IsDeleted", true},
						};
						
						var uri = new Uri (AppsBase, "device-configurations");
						var res = await platform.SendApiRequest (uri, "POST", data);
						if (!res.IsValidString) {
							return new ApiResult1(res, ErrorServer);
						} 
					} catch(Exception x) {
						platform.Error("LanviVex: exception during device configuration cloud delete {0}", x, new object[]{ dc });
						return new ApiResult1(x, ErrorNetwork);
					}															
				} 
			} 

			await database.DeleteDeviceConfiguration (dc);

			return new ApiResult1();
		}
	
		
		public static async Task<ApiResult1> DeleteConfigurationShared(IFinderPlatform platform, DeviceConfigurationShared dcs)
		{
			if (!platform.ClientIsAuthenticated) {
				throw new InvalidOperationException ("client not authenticated");
			}

			await database.DeleteDeviceConfigurationShared (dcs);
			
			try {
				var data = new Dictionary<string, object>{
					{ "token", Configuration.MobileToken },
					{ "device.Id", dcs.Id},
					{ "device.UserId", dcs.UserId},
					{ "device.IsUserDeleted", dcs.UserId == Configuration.UserId},
					{ "device.IsRecipientDeleted", dcs.RecipientId == Configuration.UserId},
				};
				
				var uri = new Uri (AppsBase, "device-configurations-shared");
				var res = await platform.SendApiRequest (uri, "POST", data);		
				return res.IsValidString ? new ApiResult1(res) : new ApiResult1(res, ErrorServer);
			} catch(Exception x) {
				platform.Error("LanviVex: exception during shared device configuration cloud delete {0}", x, new object[]{ dcs });
				return new ApiResult1(x, ErrorNetwork);
			}															
		}

		public static async Task<ApiResult1<DeviceConfigurationShared>> ShareConfiguration(IFinderPlatform platform, DeviceConfiguration dc, string code)
		{
			if (!platform.ClientIsAuthenticated) {
				throw new InvalidOperationException ("client not authenticated");
			}

			var dcs = new DeviceConfigurationShared {
				UserId = Configuration.UserId,
				Tag = dc.Tag,
				Name = dc.Name,
				Data = dc.Data,
				SharedToCode = code,
			};

			dcs = await database.UpdateDeviceConfigurationShared (dcs);

			
			var data = new Dictionary<string, object>{
				{ "token", Configuration.MobileToken },
				{ "code", code},
				{ "device.Id", dcs.Id},
				{ "device.UserId", dcs.UserId},
				{ "device.OriginId", dc.Id},
				{ "device.Tag", dcs.Tag},
				{ "device.Name", dcs.Name},
				{ "device.Data",Convert.ToBase64String(dcs.Data)},
				{ "device.LastUpdate", dcs.LastSave},
			};
			
			var uri = new Uri (AppsBase, "device-configurations-shared");
			var res = await platform.SendApiRequest (uri, "POST", data);
			if (res.IsValidString) {
				var node = (JObject)JObject.Parse (res.PayloadAsString) ["device_configuration_shared"];
				if (node != null) {
					dcs.Update (node);
					dcs = await database.UpdateDeviceConfigurationShared(dcs);
					return new ApiResult1<DeviceConfigurationShared>(res, dcs);
				}
			}

			await database.DeleteDeviceConfigurationShared (dcs);

			return new ApiResult1<DeviceConfigurationShared>(res, ErrorServer);
		}

	}
}
