/*
 * Persists a wireless button in the "device_buttons" table, where Type picks between the two
 * button kinds defined here and Data holds text rather than bytes.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace LantaTix.Common {
    [Table("device_buttons")]
    public class DeviceButton {
        public static readonly string TypeEnocean4 = "ENOCEAN4";
        public static readonly string TypeFinderButton = "FINDERBUTTON";

        /// <summary>
        /// Builds an unsaved row from a finder-button Device by copying owner, handles, name and
        /// save time; Id stays 0 so the database assigns it, while Data and IsCloud keep their
        /// defaults.
        /// </summary>
        public static DeviceButton FromFinderButton(Device device) {
            return new DeviceButton {
                UserId = device.UserId,
                Type = TypeFinderButton,
                Handle = device.Handle,
                PlantHandle = device.PlantHandle,
                Name = device.Name,
                LastSave = device.LastSave,
            };
        }

        [Column("_id"), PrimaryKey, AutoIncrement, JsonIgnore]
        public int Id { get; set; }

        [Column("user_id"), JsonIgnore]
        public int? UserId { get; set; }

        [Column("type")]
        public string Type { get; set; }

        [Column("handle")]
        public string Handle { get; set; }

        [Column("plant_handle")]
        public string PlantHandle { get; set; }

        [Column("name")]
        public string Name { get; set; }

        [Column("data")]
        public string Data { get; set; }

        [Column("last_save")]
        public DateTime LastSave { get; set; }

        [Column("is_cloud"), JsonIgnore]
        public bool IsCloud { get; set; }

        /// <summary>
        /// Held in memory only; it is neither a column nor part of the JSON.
        /// </summary>
        [Ignore, JsonIgnore]
        public int DeviceCount { get; set; }
    }
}
