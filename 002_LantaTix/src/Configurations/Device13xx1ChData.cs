/*
 * Holds the user settings of a single-channel 13xx device: name, function code, two timers, R and
 * a zero-crossing flag. Values arrive as JSON through Deserialize, or as raw channel bytes through
 * UpdateChannel. They leave through the base GetChannelBytes plus one zero-crossing byte. Only
 * channel 1 is stored: every other channel number reads as null or 0, and writes to it are
 * ignored.
 */
using System;
using LantaTix.Common;
using Newtonsoft.Json;

namespace LantaTix.Configurations {

    /// <summary>
    /// Object representation of the data format of a 13xx single channel device as seen by the app,
    /// i.e. with all user-defined data (name, functions, timers, R).
    /// </summary>
    public class Device13xx1ChData : Device13xxData {

        public const string DefaultChannel1Name = "Channel 1";
        
        public string Ch1Name { get; set; }

        public int Ch1Function { get; set; }

        public int Ch1T1 { get; set; }

        public int Ch1T2 { get; set; }
        
        public int Ch1R { get; set; }

        /// <summary>
        /// Value to indicate this device notifies zero crossing only when device is off.
        /// </summary>
        public byte ZeroCrossing { get; set; }

        public Device13xx1ChData() {
            Ch1Name = DefaultChannel1Name;
            // Ch1Function must be a code present in Device13xxFunction.ByCode, because base
            // GetChannelBytes uses the function that GetFunction returns.
            Ch1Function = 0xa2;
            Ch1T1 = 1;
            Ch1T2 = 1;
            Ch1R = 0;
            ZeroCrossing = 0;
        }
        
        public override byte[] GetChannelBytes(string tag, int channel) {
            byte[] result = base.GetChannelBytes(tag, channel);
            // Index 20 is one past the R byte that the base class fills at 19.
            result[20] = ZeroCrossing;
            return result;
        }

        /// <summary>
        /// Expects at least 26 bytes: function code at 5, T1 at 6, T2 at 7, R at 24 and zero
        /// crossing at 25. An unknown function code leaves every field unchanged.
        /// </summary>
        public override void UpdateChannel(int channel, byte[] data) {
            Device13xxFunction f;
            if (!Device13xxFunction.ByCode.TryGetValue(data[5], out f)) {
                return;
            }

            if (channel == 1) {
                Ch1Function = f.Code;
                Ch1T1 = data[6];
                Ch1T2 = data[7];
                Ch1R = data[24];
                ZeroCrossing = data[25];
            }
        }

        public override string GetName(int channel) {
            return channel == 1 ? Ch1Name : null;
        }

        public override void SetName(int channel, string name) {
            if (channel == 1) Ch1Name = name;
        }

        public override Device13xxFunction GetFunction(int channel) {
            return channel == 1 && Device13xxFunction.ByCode.TryGetValue(Ch1Function, out Device13xxFunction f) ? f : null;
        }

        /// <summary>
        /// Timers the function uses are raised to at least 1, so a T1 of 0 becomes 1 while a T1 of
        /// 40 stays 40. Unused timers are reset to 0, except that 13S2 always keeps T2.
        /// </summary>
        public override void SetFunction(string tag, int channel, Device13xxFunction function) {
            if (function == null) {
                throw new ArgumentNullException(nameof(function));
            }

            if (channel == 1) {
                Ch1Function = function.Code;
                if (function.HasParameterT1) {
                    Ch1T1 = Math.Max(Ch1T1, 1);
                } else {
                    Ch1T1 = 0;
                }

                if (function.HasParameterT2 || tag == "13S2") {
                    Ch1T2 = Math.Max(Ch1T2, 1);
                } else {
                    Ch1T2 = 0;
                }
            }
        }

        /// <summary>
        /// Only 0 and 1 are accepted here; the ZeroCrossing setter and UpdateChannel do not check
        /// the value.
        /// </summary>
        public void SetZeroCrossing(byte value) {
            if (value != 0 && value != 1) {
                throw new ArgumentException(nameof(value));
            }

            ZeroCrossing = value;
        }

        public override int GetT(int channel, int timer) {
            if (channel == 1) {
                // Any timer number other than 1 maps to T2.
                return timer == 1 ? Ch1T1 : Ch1T2;
            }
            return 0;
        }

        public override void SetT(int channel, int timer, int value) {
            if (channel == 1) {
                if (timer == 1) {
                    Ch1T1 = value;
                } else {
                    Ch1T2 = value;
                }
            }
        }

        public override int GetR(int channel) {
            return channel == 1 ? Ch1R : 0;
        }

        public override void SetR(int channel, int value) {
            if (channel == 1) Ch1R = value;
        }
        
        public byte GetZeroCrossing(int channel) {
            return channel == 1 ? ZeroCrossing : (byte) 0;
        }

        /// <summary>
        /// A null name becomes an empty string, and the result is always true.
        /// </summary>
        public override bool Normalize() {
            Ch1Name = Ch1Name?.Trim() ?? "";
            return true;
        }
        
        /// <summary>
        /// A null JSON string gives the constructor defaults. Properties absent from the JSON also
        /// keep those defaults, because Json.NET creates the object through the parameterless
        /// constructor.
        /// </summary>
        public static Device13xx1ChData Deserialize(string json, string deviceTag) {
            if (json == null) {
                return new Device13xx1ChData();
            }

            return JsonConvert.DeserializeObject<Device13xx1ChData>(json);
        }
        
        /// <summary>
        /// A device with no stored configuration gets the defaults; UpdateDeviceConfiguration then
        /// seeds the name from the device.
        /// </summary>
        public static Device13xx1ChData Deserialize(Device device) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            if (device.Configuration == null) {
                return new Device13xx1ChData();
            }

            return Deserialize(device.Configuration, device.Tag);
        }
    }
}
