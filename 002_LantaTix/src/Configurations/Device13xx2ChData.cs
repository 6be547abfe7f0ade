/*
 * A two-channel variant of the 13xx configuration record: it adds channel 2's name, function code,
 * two timers and R value, and every per-channel getter and setter uses these fields when the
 * channel is 2 and passes any other channel to the base class. UpdateChannel fills channel 1 or 2
 * from a device record in which byte 5 is the function code, bytes 6 and 7 the timers and byte 24
 * R. Deserialize builds the defaults for a device tag when there is no JSON, and otherwise parses
 * the stored JSON with Json.NET.
 */
using System;
using LantaTix.Common;
using Newtonsoft.Json;

namespace LantaTix.Configurations {

    /// <summary>
    /// Object representation of the data format of a 13xx two channel device as seen by the app;
    /// channel 1 and the one-channel casts come from Device13xx1ChData.
    /// </summary>
    public class Device13xx2ChData : Device13xx1ChData {

        public const string DefaultChannel2Name = "Channel 2";

        public string Ch2Name { get; set; }

        public int Ch2Function { get; set; }

        public int Ch2T1 { get; set; }

        public int Ch2T2 { get; set; }

        public int Ch2R { get; set; }

        public Device13xx2ChData() {
            Ch2Name = DefaultChannel2Name;
            Ch2Function = 0xa2;
            Ch2T1 = 1;
            Ch2T2 = 1;
            Ch2R = 0;
        }

        /// <summary>
        /// The "13S2" offers only TP on channel 1.
        /// </summary>
        public Device13xx2ChData(string tag) : this() {
            if (tag == "13S2") {
                Ch1Function = 0xb1;
            }
        }

        /// <summary>
        /// The two-channel record has no zero-crossing flag.
        /// </summary>
        public override void UpdateChannel(int channel, byte[] data) {
            Device13xxFunction f;
            // A function code that ByCode doesn't know leaves both channels untouched, timers and
            // R included. The record must be at least 25 bytes long, because byte 24 is read.
            if (!Device13xxFunction.ByCode.TryGetValue(data[5], out f)) {
                return;
            }

            // A channel other than 1 or 2 is ignored. Channel 1 is written straight into the
            // base's fields and base.UpdateChannel is not called.
            if (channel == 1) {
                Ch1Function = f.Code;
                Ch1T1 = data[6];
                Ch1T2 = data[7];
                Ch1R = data[24];
            } else if (channel == 2) {
                Ch2Function = f.Code;
                Ch2T1 = data[6];
                Ch2T2 = data[7];
                Ch2R = data[24];
            }
        }

        public override string GetName(int channel) {
            return channel == 2 ? Ch2Name : base.GetName(channel);
        }

        public override void SetName(int channel, string name) {
            if (channel == 2) Ch2Name = name;
            else base.SetName(channel, name);
        }

        public override Device13xxFunction GetFunction(int channel) {
            if (channel != 2) return base.GetFunction(channel);
            // A stored code that ByCode doesn't know gives null rather than throwing.
            return Device13xxFunction.ByCode.TryGetValue(Ch2Function, out Device13xxFunction f) ? f : null;
        }

        public override void SetFunction(string tag, int channel, Device13xxFunction function) {
            if (channel != 2) {
                base.SetFunction(tag, channel, function);
                return;
            }
            if (function == null) {
                throw new ArgumentNullException(nameof(function));
            }

            Ch2Function = function.Code;
            // A timer the function uses is kept but raised to at least 1, so a stored 0 becomes 1
            // and a stored 5 stays 5. A timer it doesn't use is set to 0. On a "13S2" T2 stays at
            // least 1 whatever the function.
            Ch2T1 = function.HasParameterT1 ? Math.Max(Ch2T1, 1) : 0;
            Ch2T2 = function.HasParameterT2 || tag == "13S2" ? Math.Max(Ch2T2, 1) : 0;
        }

        public override int GetT(int channel, int timer) {
            if (channel == 2) {
                // Any timer number other than 1 reads T2, so timer 0 or 3 gives Ch2T2.
                return timer == 1 ? Ch2T1 : Ch2T2;
            }
            return base.GetT(channel, timer);
        }

        public override void SetT(int channel, int timer, int value) {
            if (channel != 2) {
                base.SetT(channel, timer, value);
            } else if (timer == 1) {
                Ch2T1 = value;
            } else {
                Ch2T2 = value;
            }
        }

        public override int GetR(int channel) {
            return channel == 2 ? Ch2R : base.GetR(channel);
        }

        public override void SetR(int channel, int value) {
            if (channel == 2) Ch2R = value;
            else base.SetR(channel, value);
        }

        public override bool Normalize() {
            // A null name becomes empty, and the base's result is returned unchanged.
            Ch2Name = Ch2Name?.Trim() ?? "";
            return base.Normalize();
        }

        /// <summary>
        /// Null JSON gives the defaults for the tag.
        /// </summary>
        public static new Device13xx2ChData Deserialize(string json, string deviceTag) {
            if (json == null) {
                return new Device13xx2ChData(deviceTag);
            }

            // The tag is not used on this path. Json.NET builds the object through the
            // parameterless constructor, so a field missing from the JSON keeps its generic
            // default and not the "13S2" one.
            return JsonConvert.DeserializeObject<Device13xx2ChData>(json);
        }

        public static new Device13xx2ChData Deserialize(Device device) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            // A device with no configuration gets the defaults for its tag.
            return Deserialize(device.Configuration, device.Tag);
        }
    }
}
