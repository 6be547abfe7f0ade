/*
 * Scenario record stored in the SQLite table scenarios and also serialized to JSON; the local id,
 * user id and cloud flag stay out of JSON, and Exists stays out of both. Serialized names come
 * from the properties, not from Column.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace LantaTix.Common
{
    [Table("scenarios")]
    public class Scenario
    {
        [Column("_id")] [PrimaryKey] [AutoIncrement] [JsonIgnore]
        public int Id { get; set; }

        [Column("user_id")] [JsonIgnore]
        public int? UserId { get; set; }

        [Column("handle")]
        public string Handle { get; set; }

        [Column("device_handle")]
        public string DeviceHandle { get; set; }

        [Column("type")]
        public string Type { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("configuration")]
        public string Configuration { get; set; }

        [Column("last_save")]
        public DateTime LastSave { get; set; }

        [Column("is_cloud")] [JsonIgnore]
        public bool IsCloud { get; set; }

        [Column("index")]
        public int Index { get; set; }

        /// <summary>
        /// True once a handle is assigned; ScenarioEqualityComparer compares by that handle.
        /// </summary>
        [Ignore] [JsonIgnore]
        public bool Exists => Handle != null;
    }
}
