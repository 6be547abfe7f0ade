/*
 * Virtual button record stored in the SQLite table virtual_buttons and serialized to JSON, with
 * its type, handle, plant handle, name, secret bytes, counter and last save time; the local id,
 * user id and cloud flag stay out of JSON.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace LantaTix.Common
{
    [Table("virtual_buttons")]
    public class VirtualButton
    {
        public static readonly string TypeScenario = "AES128/SCENARIO";

        [Column("_id")] [PrimaryKey] [AutoIncrement] [JsonIgnore]
        public int Id { get; set; }
        
        [Column("user_id")] [JsonIgnore]
        public int? UserId { get; set; }
        
        [Column("type")]
        public string Type { get; set; }

        [Column("handle")]
        public string Handle { get; set; }
        
        [Column("plant_handle")]
        public string PlantHandle { get; set; }
        
        [Column("name")]
        public string Name { get; set; }

        [Column("secret")]
        public byte[] Secret { get; set; }

        [Column("counter")]
        public int Counter { get; set; }
        
        [Column("last_save")]
        public DateTime LastSave { get; set; }
        
        [Column("is_cloud")] [JsonIgnore]
        public bool IsCloud { get; set; }

        /// <summary>
        /// Neither stored nor serialized, so it is 0 after loading until code sets it;
        /// PlantVirtualButton offers the action only while it is 0.
        /// </summary>
        [Ignore] [JsonIgnore]
        public int DeviceCount { get; set; }
    }
}
