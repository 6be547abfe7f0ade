/*
 * Defines the row types of a local SQLite store, mapped with sqlite-net attributes: the signed-in
 * user's configuration, product groups and products, news, saved device configurations and
 * configurations shared between users. It also defines DeviceInfo, which classifies device tags.
 * Server data arrives as JObject and is turned into rows by the static Create factories. A shared
 * entry can then be copied into a user-owned DeviceConfiguration through
 * CreateDeviceConfiguration; which user owns that copy depends on LanviVex.Configuration, so the
 * shared-entry flags read global state as well as their own fields. Properties marked Ignore are
 * computed or in-memory only and never reach a table.
 */
using System;
using System.Linq;
using SQLite;
using Newtonsoft.Json;
using LantaTix.Common;
using Newtonsoft.Json.Linq;


namespace LantaTix.Common
{
    [Table("configuration")]
    public class Configuration
    {
        internal const int VERSION = 7;

        [Column("_id"), PrimaryKey]
        public int Id { get; set; }

        [Column("schema_version")]
        public int SchemaVersion { get; set; }

        [Column("user_id")]
        public int UserId { get; set; }

        [Column("user_login_name")]
        public String UserLoginName { get; set; }

        [Column("user_given_name")]
        public String UserGivenName { get; set; }

        [Column("user_last_name")]
        public String UserLastName { get; set; }

        [Column("user_email")]
        public String UserEmail { get; set; }

        [Column("user_sharing_code")]
        public String UserSharingCode { get; set; }

        [Column("user_country")]
        public String UserCountry { get; set; }

        [Column("user_language")]
        public String UserLanguage { get; set; }

        [Column("mobile_token")]
        public String MobileToken { get; set; }

        [Column("last_update")]
        public DateTime LastUpdate { get; set; }

        [Column("user_markets")]
        public String UserMarkets { get; set; }

        [Column("gcm_token")]
        public String GcmToken { get; set; }

        [Column("apn_token")]
        public String ApnToken { get; set; }

        /// <summary>
        /// Packs the market ids into UserMarkets as colon-separated text, so {3, 12} is stored as
        /// "3:12" and read back as [3, 12]. A null or empty column reads as null, so an empty array
        /// written here ("") also comes back as null. The getter applies int.Parse to each piece,
        /// so any non-numeric piece, including the empty one left by a stray colon such as "3:",
        /// throws FormatException.
        /// </summary>
        [Ignore]
        public int[] UserMarketIds
        {
            get
            {
                return string.IsNullOrEmpty(UserMarkets) ? null : UserMarkets.Split(':').Select(x => int.Parse(x)).ToArray();
            }
            set
            {
                UserMarkets = value != null ? string.Join(":", value) : null;
            }
        }

        /// <summary>
        /// Prefers the names: when only one of the two is set, the format leaves a space at one end
        /// and Trim removes it. Only when both names are null or empty does the email stand in, and
        /// that may itself be null.
        /// </summary>
        [Ignore]
        public string UserDisplayName
        {
            get
            {
                return (!string.IsNullOrEmpty(UserGivenName) || !string.IsNullOrEmpty(UserLastName)) ? string.Format("{0} {1}", UserGivenName, UserLastName).Trim() : UserEmail;
            }
        }
    }



    [Table("product_groups")]
    public class ProductGroup
    {
        internal const int VERSION = 1;

        /// <summary>
        /// Nullable key marked AutoIncrement, so a row built in code can be left without an id for
        /// SQLite to number.
        /// </summary>
        [Column("_id"), PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        [Column("finder_id")]
        public int FinderId { get; set; }

        [Column("lang")]
        public string Lang { get; set; }

        [Column("order")]
        public int Order { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("description")]
        public string Description { get; set; }

        [Column("color")]
        public string Color { get; set; }

        [Column("last_update")]
        public DateTime LastUpdate { get; set; }

        [Column("last_version")]
        public int LastVersion { get; set; }

        [Column("product_count")]
        public int ProductCount { get; set; }

        /// <summary>
        /// Ignore keeps these flags out of the table; they hold in-memory state only and stay null
        /// until code sets them.
        /// </summary>
        [Ignore]
        public bool? GroupUpdated { get; set; }

        [Ignore]
        public bool? ProductsUpdated { get; set; }
    }



    [Table("products")]
    public class Product
    {
        internal const int VERSION = 1;

        [Column("_id"), PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        [Column("finder_id")]
        public int FinderId { get; set; }

        [Column("finder_group_id")]
        public int FinderGroupId { get; set; }

        [Column("lang")]
        public string Lang { get; set; }

        [Column("order")]
        public int Order { get; set; }

        [Column("code")]
        public string Code { get; set; }

        [Column("title")]
        public string Title { get; set; }

        [Column("description")]
        public string Description { get; set; }

        [Column("url_pdf_main")]
        public string UrlPdfMain { get; set; }

        [Column("filename_pdf_main")]
        public string FilenamePdfMain { get; set; }

        [Column("last_update")]
        public DateTime LastUpdate { get; set; }

        [Column("last_version")]
        public int LastVersion { get; set; }

        [Ignore]
        public bool? ProductUpdated { get; set; }
    }


    [Table("news")]
    public class News
    {
        internal const int VERSION = 1;

        [Column("_id"), PrimaryKey, AutoIncrement]
        public int? Id { get; set; }

        [Column("finder_id")]
        public int FinderId { get; set; }

        [Column("lang")]
        public string Lang { get; set; }

        [Column("order")]
        public int Order { get; set; }

        [Column("title")]
        public string Title { get; set; }

        [Column("body")]
        public string Body { get; set; }

        [Column("changed")]
        public string Changed { get; set; }

        [Column("weight")]
        public int Weight { get; set; }

        [Column("status")]
        public int Status { get; set; }

        [Column("last_update")]
        public DateTime LastUpdate { get; set; }

        [Column("last_version")]
        public int LastVersion { get; set; }
    }


    /// <summary>
    /// Origin fields are filled only for rows derived from another user's configuration: in Create
    /// when the server sends both values, or in
    /// DeviceConfigurationShared.CreateDeviceConfiguration.
    /// </summary>
    [Table("device_configurations")]
    public class DeviceConfiguration
    {
        [Column("_id"), PrimaryKey]
        public int Id { get; set; }

        [Column("tag")]
        public String Tag { get; set; }

        [Column("name")]
        public String Name { get; set; }

        [Column("data")]
        public byte[] Data { get; set; }

        [Column("last_save")]
        public DateTime LastSave { get; set; }

        [Column("is_cloud")]
        public bool IsCloud { get; set; }

        [Column("user_id")]
        public int? UserId { get; set; }

        [Column("origin_id")]
        public int? OriginId { get; set; }

        [Column("origin_user_id")]
        public int? OriginUserId { get; set; }


        /// <summary>
        /// Builds a row from a server JObject. Data arrives as Base64 text and is decoded here, so
        /// a null or malformed Data value makes Convert.FromBase64String throw. Every row made this
        /// way has IsCloud set to true.
        /// </summary>
        public static DeviceConfiguration Create(JObject json)
        {
            DeviceConfiguration dc = new DeviceConfiguration()
            {
                Id = json.Value<int>("Id"),
                UserId = json.Value<int>("UserId"),
                Tag = json.Value<String>("Tag"),
                Name = json.Value<String>("Name"),
                Data = Convert.FromBase64String(json.Value<String>("Data")),
                IsCloud = true
            };

            int? originId = json.Value<int?>("OriginId");
            int? originUserId = json.Value<int?>("OriginUserId");

            // The origin pair is copied only when both values are present; if either is missing or
            // null, both stay null so the row never holds half an origin.
            if(originId.HasValue && originUserId.HasValue)
            {
                dc.OriginId = originId.Value;
                dc.OriginUserId = originUserId.Value;
            }

            return dc;
        }
    }

    /// <summary>
    /// Row for a configuration shared from one user (UserId) to another (RecipientId), with display
    /// details of both parties. Unlike DeviceConfiguration, Id carries no PrimaryKey attribute.
    /// </summary>
    [Table("device_configurations_shared")]
    public class DeviceConfigurationShared
    {
        [Column("_id")]
        public int Id { get; set; }

        [Column("user_id")]
        public int UserId { get; set; }

        [Column("recipient_id")]
        public int RecipientId { get; set; }

        [Column("tag")]
        public String Tag { get; set; }

        [Column("name")]
        public String Name { get; set; }

        [Column("shared_to_code")]
        public string SharedToCode { get; set; }

        [Column("shared_to_username")]
        public string SharedToUsername { get; set; }

        [Column("shared_to_fullname")]
        public string SharedToFullname { get; set; }

        [Column("shared_by_code")]
        public string SharedByCode { get; set; }

        [Column("shared_by_username")]
        public string SharedByUsername { get; set; }

        [Column("shared_by_fullname")]
        public string SharedByFullname { get; set; }

        [Column("data")]
        public byte[] Data { get; set; }

        [Column("notes")]
        public String Notes { get; set; }

        [Column("last_save")]
        public DateTime LastSave { get; set; }

        /// <summary>
        /// Both flags are false while LanviVex has no configuration, so an entry is then neither
        /// shared by nor shared to the current user.
        /// </summary>
        [Ignore]
        public bool IsSharedByMe
        {
            get
            {
                return LanviVex.HasConfiguration && UserId == LanviVex.Configuration.UserId;
            }
        }

        /// <summary>
        /// Compares the recipient, rather than the sharer, with the current user id.
        /// </summary>
        [Ignore]
        public bool IsSharedToMe
        {
            get
            {
                return LanviVex.HasConfiguration && RecipientId == LanviVex.Configuration.UserId;
            }
        }


        /// <summary>
        /// Fills the fields that stay fixed for a share, then delegates the recipient and party
        /// details to Update, so one mapping serves both first creation and later refresh of an
        /// existing entry. Data is Base64-decoded as in DeviceConfiguration.Create and throws on
        /// null or malformed text.
        /// </summary>
        public static DeviceConfigurationShared Create(JObject json)
        {
            DeviceConfigurationShared dcs = new DeviceConfigurationShared()
            {
                Id = json.Value<int>("Id"),
                UserId = json.Value<int>("UserId"),
                Tag = json.Value<String>("Tag"),
                Name = json.Value<String>("Name"),
                Data = Convert.FromBase64String(json.Value<String>("Data")),
                Notes = json.Value<String>("Notes")
            };

            dcs.Update(json);
            return dcs;
        }

        /// <summary>
        /// Overwrites only RecipientId and the six shared-to and shared-by display fields; Id,
        /// UserId, Tag, Name, Data and Notes keep their current values.
        /// </summary>
        public void Update(JObject json)
        {
            RecipientId = json.Value<int>("RecipientId");
            SharedToCode = json.Value<string>("SharedToCode");
            SharedToUsername = json.Value<string>("SharedToUsername");
            SharedToFullname = json.Value<string>("SharedToFullname");
            SharedByCode = json.Value<string>("SharedByCode");
            SharedByUsername = json.Value<string>("SharedByUsername");
            SharedByFullname = json.Value<string>("SharedByFullname");
        }

        /// <summary>
        /// Turns a share into a local DeviceConfiguration owned by whichever side the current user
        /// is on. Example: user 5 shares to user 9; for user 5 IsSharedByMe is true and the copy
        /// gets UserId 5, while for anyone else, including when no configuration is loaded, it gets
        /// RecipientId 9. The origin fields record this entry's Id and its sharer. Id stays 0 and
        /// IsCloud false, and Data refers to the same byte array, so changes to its contents show
        /// in both objects.
        /// </summary>
        public DeviceConfiguration CreateDeviceConfiguration()
        {
            int userId = IsSharedByMe ? UserId : RecipientId;

            return new DeviceConfiguration
            {
                UserId = userId,
                OriginId = this.Id,
                OriginUserId = this.UserId,
                Tag = this.Tag,
                Name = this.Name,
                Data = this.Data                
            };
        }
    }



    /// <summary>
    /// Describes a device model by its Tag, which the checks below compare with the constants by
    /// exact, case-sensitive string equality.
    /// </summary>
    public class DeviceInfo
    {
        public const string Finder1251 = "1251";
        public const string Finder1261 = "1261";
        public const string Finder1262 = "1262";
        public const string Finder12A1 = "12A1";
        public const string Finder12A2 = "12A2";
        public const string Finder1281 = "1281";
        public const string Finder1C81 = "1C81";
        public const string Finder8402 = "8402";
        public const string Finder1851 = "1851";

        public const string Finder1372 = "1372";
        public const string Finder1322 = "1322";
        public const string Finder1321 = "1321";
        public const string Finder13S2 = "13S2";

        public const string Finder1571 = "1571";
        public const string Finder1521 = "1521";
        public const string Finder1521Led = "1521LED";

        public const string Finder1YP2 = "1YP2";
        public const string FinderGateway = "GATEWAY";
        public const string FinderYESLY = "YESLY";
        public const string ButtonFinder = "FINDER";
        public const string ButtonEnocean = "ENOCEAN";
        public const string Finder1851Demo = "1851_demo";

        public const string HardwareNfc = "NFC";
        public const string HardwareBle = "BLE";

        public String Tag { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }
        public String Series { get; set; }
        public String Hardware { get; set; }
        public bool IsHardwareAvailable { get; set; }
        public bool IsDemo { get; set; }
        public int ResourceId { get; set; }

        public bool Is1251Family { get { return Tag == Finder1251; } }
        public bool Is1281Family { get { return Tag == Finder1281; } }
        public bool Is12AxFamily { get { return Tag == Finder12A1 || Tag == Finder12A2; } }
        public bool Is126xFamily { get { return Tag == Finder1261 || Tag == Finder1262; } }
        public bool Is8402Family { get { return Tag == Finder8402; } }
        public bool Is1851Family { get { return Tag == Finder1851; } }

        public bool Is13xxFamily { get { return Is13xxFamilyTag(Tag); } }
        public bool Is15xxFamily { get { return Is15xxFamilyTag(Tag); } }
        /// <summary>
        /// Calls IsFinderButton with no feature check, so this is true exactly for the 1YP2 tag.
        /// </summary>
        public bool Is1YxxFamily { get { return IsFinderButton(Tag); } }
        public bool IsClimaFamily { get { return Tag == Finder1C81; } }

        /// <summary>
        /// The YESLY family is the set counted by IsYeslyDevice plus the YESLY tag itself.
        /// </summary>
        public bool IsYeslyFamily { get { return Tag == FinderYESLY || Is13xxFamily || Is15xxFamily || Tag == Finder1YP2; } }
        public bool IsYeslyDevice { get { return Is13xxFamily || Is15xxFamily || Tag == Finder1YP2; } }


        public static bool Is13xxFamilyTag(string tag) { return tag == Finder1372 || tag == Finder1322 || tag == Finder13S2 || tag == Finder1321; }
        public static bool Is15xxFamilyTag(string tag) { return tag == Finder1571 || tag == Finder1521 || tag == Finder1521Led; }


        public static bool IsFinderGateway(string tag)
        {
            return tag == DeviceInfo.FinderGateway;
        }

        /// <summary>
        /// Only the 1YP2 tag counts as a button. Asking for ButtonsConfigurationSupport also
        /// requires firmware 4 or newer: firmware 3 gives false, 4 gives true, and a null firmware
        /// gives false because a lifted comparison with null is false. Any other feature value
        /// returns true whatever the firmware.
        /// </summary>
        public static bool IsFinderButton(string tag, Device1YxxFeatures checkFeature = Device1YxxFeatures.None, int? firmwareVersion = null)
        {
            if(tag != DeviceInfo.Finder1YP2) { return false; }

            if(checkFeature == Device1YxxFeatures.ButtonsConfigurationSupport)
            {
                return firmwareVersion >= 4;
            }
            else
            {
                return true;
            }
        }

    }
}
