/*
 * Persists key records in the "keys" table, where Type names the key's AES128 role and the handle
 * columns link a key to the device, button, virtual button or scenario it belongs to. The static
 * factories build unsaved keys, each with a fresh random GUID Handle, for EnOcean buttons, finder
 * buttons and virtual buttons. Only the EnOcean path parses its secret out of text, through
 * ExtractSecret.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace LantaTix.Common {
    [Table("keys")]
    public class Key {
        public static readonly string TypeMaster = "AES128/MASTER";
        public static readonly string TypeSlave = "AES128/SLAVE";
        public static readonly string TypeScenario = "AES128/SCENARIO";
        public static readonly string TypeEnocean = "AES128/ENOCEAN";
        public static readonly string TypeFinderButton = "AES128/FINDERBUTTON";

        public const int MasterKeySize = 16;
        public const int SlaveKeySize = 16;
        public const int EnoceanKeySize = 16;
        public const int FinderButtonKeySize = 16;

        /// <summary>
        /// Only EnOcean data yields a secret; every other keyType returns null. A null data throws
        /// first, an empty string throws from the indexer, and text too short for the 32-character
        /// slice makes Substring throw.
        /// </summary>
        public static byte[] ExtractSecret(string data, string keyType) {
            if(data == null) {
                throw new ArgumentNullException("data");
            }
            if(keyType == TypeEnocean) {
                // Data not starting with 'F' carries its 32 characters of hex text from offset 17,
                // and data starting with 'F' from offset 5; both are decoded with ":" as
                // separator.
                if(data[0] != 'F') {
                    return BitUtils.DecodeHexString(data.Substring(17, 32), ":");
                }
                return BitUtils.DecodeHexString(data.Substring(5, 32), ":");
            }
            return null;
        }

        /// <summary>
        /// The secret is parsed from button.Data, so the rules of ExtractSecret apply; Counter,
        /// Channel and Index stay 0.
        /// </summary>
        public static Key FromDeviceButton(DeviceButton button, int buttonNumber) {
            return new Key {
                Type = TypeEnocean,
                Handle = Guid.NewGuid().ToString(),
                DeviceButtonHandle = button.Handle,
                Secret = ExtractSecret(button.Data, Key.TypeEnocean),
                Button = buttonNumber
            };
        }

        /// <summary>
        /// Copies the secret of an existing key by reference, so both keys share one byte array;
        /// only handles, type and button number differ.
        /// </summary>
        public static Key FromFinderButton(Device button, Key key, int buttonNumber) {
            return new Key {
                Type = TypeFinderButton,
                Handle = Guid.NewGuid().ToString(),
                DeviceButtonHandle = button.Handle,
                Secret = key.Secret,
                Button = buttonNumber
            };
        }

        /// <summary>
        /// No Button number is set, so it stays 0, and the secret array is shared with the virtual
        /// button.
        /// </summary>
        public static Key FromVirtualButton(VirtualButton button) {
            return new Key {
                Type = TypeScenario,
                Handle = Guid.NewGuid().ToString(),
                VirtualButtonHandle = button.Handle,
                Secret = button.Secret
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

        [Column("device_handle")]
        public string DeviceHandle { get; set; }

        [Column("device_button_handle")]
        public string DeviceButtonHandle { get; set; }

        [Column("virtual_button_handle")]
        public string VirtualButtonHandle { get; set; }

        [Column("scenario_handle")]
        public string ScenarioHandle { get; set; }

        [Column("pin")]
        public string Pin { get; set; }

        [Column("secret")]
        public byte[] Secret { get; set; }

        [Column("counter")]
        public int Counter { get; set; }

        [Column("last_save")]
        public DateTime LastSave { get; set; }

        [Column("is_cloud"), JsonIgnore]
        public bool IsCloud { get; set; }

        /// <summary>
        /// Gets or sets the number of the device channel that 
        /// corresponds to this key record.
        /// Since most devices have only one channel, this won't be set.
        /// </summary>
        [Column("channel")]
        public int Channel { get; set; }

        /// <summary>
        /// Gets or sets the number of the button 
        /// on finder/enocean button that corresponds to the key record.
        /// </summary>
        [Column("button")]
        public int Button { get; set; }

        [Column("index")]
        public int Index { get; set; }
    }
}
