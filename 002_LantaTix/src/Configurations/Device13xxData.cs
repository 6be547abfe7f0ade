/*
 * Base for 13xx device settings: fixed name lengths and button count, limits for the timers and R,
 * abstract per-channel accessors, and the conversion of one channel into a 27-byte block.
 * UpdateDeviceConfiguration loads the stored JSON for the device's tag, applies channel bytes read
 * from the device and writes the JSON back to Device.Configuration. FormatT turns a timer value
 * into a localized string on one of three scales.
 */
using System;
using LantaTix.Common;
using Newtonsoft.Json;

namespace LantaTix.Configurations {
    /// <summary>
    /// Object representation of the data format of a 13xx device as seen by the app,
    /// i.e. with all user-defined data (name, functions, timers, R).
    /// </summary>
    public abstract class Device13xxData : BleDeviceData {
        
        public const string DefaultName = "13.xx device";

        public const int ScenarioCount = 8;

        public const int T1Min = 1;
        
        public const int T1Max = 223;
        
        public const int T2Min = 1;
        
        public const int T2Max = 223;
        
        public const int RMax = 30;
        
        public const int RMin = 0;

        public override int DeviceNameLength {
            get { return 12; }
        }
        
        public override int ChannelNameLength {
            get { return 16; }
        }

        public override int GetSupportedButtonsCount(int channel) {
            return 4;
        }
        
        public abstract void UpdateChannel(int channel, byte[] data);

        public abstract string GetName(int channel);

        public abstract void SetName(int channel, string name);

        public abstract Device13xxFunction GetFunction(int channel);

        public abstract void SetFunction(string tag, int channel, Device13xxFunction function);

        public abstract int GetT(int channel, int timer);

        public abstract void SetT(int channel, int timer, int value);

        public abstract int GetR(int channel);

        public abstract void SetR(int channel, int value);
        
        public abstract bool Normalize();

        public virtual byte[] GetChannelBytes(string tag, int channel) {
            // f is dereferenced below, so GetFunction must find the channel's function code.
            Device13xxFunction f = GetFunction(channel);
            byte[] name = GetValidChannelNameBytes(GetName(channel));
            
            // Layout: function code at 0, T1 at 1, T2 at 2, name from 3 and R at 19; unset bytes
            // stay zero so subclasses can fill later ones. A function marked IsChannel1Only is
            // written as 0 on channel 2. For 13S2, T2 and R are always written, whatever the
            // function.
            byte[] result = new byte[27];
            result[0] = (byte) (f.IsChannel1Only && channel == 2 ? 0 : f.Code);
            result[1] = (byte) (f.HasParameterT1 ? GetT(channel, 1) : 0);
            result[2] = (byte) (f.HasParameterT2 || tag == "13S2" ? GetT(channel, 2) : 0);
            Array.Copy(name, 0, result, 3, name.Length);
            result[19] = (byte) (tag == "13S2" ? GetR(channel) : 0);

            return result;
        }

        public string Serialize() {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        public static void UpdateDeviceConfiguration(Device device, int channel, byte[] data) {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (data == null) throw new ArgumentNullException(nameof(data));

            Device13xxData d;
            
            switch (device.Tag) {
            case "1321":
                d = Device13xx1ChData.Deserialize(device);
                // Only the single-channel case seeds the channel name from the device name when
                // nothing is stored yet.
                if (device.Configuration == null) {
                    ((Device13xx1ChData) d).Ch1Name = device.Name;
                }
                break;
            case "1372": 
            case "1322":
            case "13S2":
                d = Device13xx2ChData.Deserialize(device);
                break;
            default:
                throw new NotSupportedException("Device " + device.Tag + " not handled by Device13xxData");
            }

            // Changes only the device object in memory; nothing here saves the device.
            d.UpdateChannel(channel, data);
                
            device.Configuration = d.Serialize();
        }
        
        /// <summary>
        /// Up to 59 the value is shown as is. From 60 to 179 it shows value - 59, so 60 gives 1 and
        /// 179 gives 120. From 180 to 223 it shows a large and a small number: 180 gives 2 and 30,
        /// 181 gives 3 and 0, and 223 gives 24 and 0. Anything above 223 gives an empty string.
        /// </summary>
        public static string FormatT(IFinderPlatform platform, int value) {
            if (value <= 59) {
                return String.Format(platform.GetLocalizedString("device_1372_t_scale1_fmt"), value);
            }
            if (value <= 179) {
                return String.Format(platform.GetLocalizedString("device_1372_t_scale2_fmt"), value - 59);
            }
            if (value <= 223) {
                int largeUnit = (value - 179) / 2 + 2;
                int smallUnit = ((value - 1) % 2) * 30;
                return String.Format(platform.GetLocalizedString("device_1372_t_scale3_fmt"), largeUnit, smallUnit);
            }
            return "";
        }
    }
}
