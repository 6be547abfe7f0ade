/*
 * Persists one device row in the SQLite "devices" table and, through the Json attributes,
 * serializes it without the local id, user id and cloud flag; AddressBytes and DeviceCount exist
 * only in memory.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace LantaTix.Common {
    [Table("devices")]
    public class Device {
        public const int AddressLength = 6;

        /// <summary>
        /// Each tag constant equals the matching DeviceInfo finder constant, so Tag can be compared
        /// against either name.
        /// </summary>
        public const string Tag1321 = DeviceInfo.Finder1321, Tag1322 = DeviceInfo.Finder1322, Tag1372 = DeviceInfo.Finder1372, Tag13S2 = DeviceInfo.Finder13S2, Tag1521 = DeviceInfo.Finder1521;

        [Column("_id"), PrimaryKey, AutoIncrement, JsonIgnore]
        public int Id { get; set; }

        [Column("user_id"), JsonIgnore]
        public int? UserId { get; set; }

        [Column("handle")]
        public string Handle { get; set; }

        [Column("plant_handle")]
        public string PlantHandle { get; set; }

        [Column("tag")]
        public string Tag { get; set; }

        [Column("device_id")]
        public string DeviceId { get; set; }

        [Column("address")]
        public string Address { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("pin")]
        public string Pin { get; set; }

        [Column("data")]
        public byte[] Data { get; set; }

        [Column("configuration")]
        public string Configuration { get; set; }

        [Column("last_save")]
        public DateTime LastSave { get; set; }

        [Column("is_cloud"), JsonIgnore]
        public bool IsCloud { get; set; }

        [Column("gateway_handle")]
        public string GatewayHandle { get; set; }

        [Column("firmware_version")]
        public int FirmwareVersion { get; set; }

        [Ignore, JsonIgnore]
        public int DeviceCount { get; set; }

        /// <summary>
        /// Recomputed from Address on every read by splitting on ":" and decoding hex, so a changed
        /// Address shows at once; nothing here is stored or serialized.
        /// </summary>
        [Ignore, JsonIgnore]
        public byte[] AddressBytes {
            get { return BitUtils.DecodeHexString(Address, ":"); }
        }
    }
}
