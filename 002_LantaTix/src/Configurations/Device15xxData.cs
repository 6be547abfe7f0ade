/*
 * Holds the settings of a 15xx device's one channel. These are a name, F1, an on/off, scene and
 * regulation trio packed into one byte, and a function code packed with memory and blackout flags
 * into another. UpdateChannel unpacks these values from raw channel bytes, GetChannelBytes packs
 * them back into a 27-byte block, and JSON carries them in Device.Configuration. The tag decides
 * the default function and which Device15xxFunction table applies. Only channel 1 is stored:
 * getters for other channels return 0, false or null, and setters ignore them.
 */
using System;
using System.Linq;
using LantaTix.Common;
using Newtonsoft.Json;

namespace LantaTix.Configurations {
    public class Device15xxData : BleDeviceData {

        public const string DefaultName = "15.71";
        public const string DefaultChannel1Name = "Channel 1";
        public const int ScenarioCount = 8;
        public const int F1Max = 60;
        public const int DimOnOffMin = 0;
        public const int DimOnOffMax = 3;
        public const int DimSceneMin = 0;
        public const int DimSceneMax = 3;
        public const int DimRegulationMin = 0;
        public const int DimRegulationMax = 15;

        public override int DeviceNameLength {
            get { return 12; }
        }

        public override int ChannelNameLength {
            get { return 16; }
        }

        public override int GetSupportedButtonsCount(int channel) {
            return 16;
        }

        public string Ch1Name { get; set; }

        public int Ch1F1 { get; set; }

        public int Ch1T1DimOnOff { get; set; }

        public int Ch1T1DimRegulation { get; set; }

        public int Ch1T1DimScene { get; set; }

        public int Ch1T2Function { get; set; }

        public int Ch1T2Memory { get; set; }

        public int Ch1T2Blackout { get; set; }

        /// <summary>
        /// Json.NET also builds instances through this constructor, so values present in the JSON
        /// replace the defaults set here.
        /// </summary>
        public Device15xxData(string tag) {
            Ch1Name = DefaultChannel1Name;
            Ch1F1 = 5;
            Ch1T1DimOnOff = 0;
            Ch1T1DimRegulation = 0;
            Ch1T1DimScene = 0;
            Ch1T2Memory = 0;
            Ch1T2Blackout = 0;
            if (tag == "1521LED") {
                Ch1T2Function = 1; // Default LED Medium
            } else {
                Ch1T2Function = 7; // Default AUTO for 1571 or 1521
            }
        }

        /// <summary>
        /// Returns 1 for 1521LED and 5 for any other tag.
        /// </summary>
        public static int GetMinDimmingRate(string tag) {
            return tag == "1521LED" ? 1 : 5;
        }

        /// <summary>
        /// F1 comes from data[5]. On/off comes from bits 0 and 1 and scene from bits 2 and 3 of the
        /// MostSignificantNibble of data[6], and regulation from its LeastSignificantNibble. The
        /// function comes from the MostSignificantNibble of data[7], with memory from bit 0 and
        /// blackout from bit 1 of data[7]. GetByCode throws for an unknown tag and returns null for
        /// an unknown code, which leaves every field unchanged.
        /// </summary>
        public void UpdateChannel(string tag, int channel, byte[] data) {
            int function = data[7].MostSignificantNibble();
            
            Device15xxFunction f = Device15xxFunction.GetByCode(tag, function);
            if (f == null) {
                return;
            }
                
            int nameLength = Array.IndexOf(data, (byte) 0x00, 8);
            if (nameLength != -1) {
                nameLength = Math.Min(nameLength - 8, ChannelNameLength);
            } else {
                nameLength = ChannelNameLength;
            }
                
            int highNibble = data[6].MostSignificantNibble();

            if (channel == 1) {
                Ch1F1 = data[5];
                Ch1T1DimOnOff = highNibble & 0b011;
                Ch1T1DimScene = (highNibble & 0b1100) >> 2;
                Ch1T1DimRegulation = data[6].LeastSignificantNibble();
                Ch1T2Function = f.Code;
                Ch1T2Memory = data[7].Bit(0);
                Ch1T2Blackout = data[7].Bit(1);
            }
        }

        /// <summary>
        /// Always packs the channel 1 fields, whatever channel is passed.
        /// </summary>
        public byte[] GetChannelBytes(int channel) {
            byte[] name = GetValidChannelNameBytes(Ch1Name);
            byte[] result = new byte[27];

            result[0] = (byte) Ch1F1;
            // Byte 1 holds scene in bits 6 and 7, on/off in bits 4 and 5 and regulation in bits 0
            // to 3, so scene 2, on/off 1 and regulation 5 give 0x95. Each field must stay within
            // its Min/Max constants, or it spills into neighbouring bits.
            result[1] = (byte) ((Ch1T1DimScene << 6) | (Ch1T1DimOnOff << 4) | Ch1T1DimRegulation);
            // Byte 2 holds the function in bits 4 to 7, blackout in bit 1 and memory in bit 0, so
            // function 7 with blackout 1 and memory 0 gives 0x72.
            result[2] = (byte) ((Ch1T2Function << 4) | (Ch1T2Blackout << 1) | Ch1T2Memory);
            Array.Copy(name, 0, result, 3, name.Length);

            return result;
        }

        public string GetName(int channel) {
            if (channel == 1) return Ch1Name;
            return null;
        }

        public void SetName(int channel, string name) {
            if (channel == 1) Ch1Name = name;
        }

        /// <summary>
        /// Returns null when the stored code is not in the tag's table.
        /// </summary>
        public Device15xxFunction GetFunction(string tag, int channel) {
            return channel == 1 ? Device15xxFunction.GetByCode(tag, Ch1T2Function) : null;
        }

        public void SetFunction(int channel, Device15xxFunction function) {
            if (function == null) {
                throw new ArgumentNullException(nameof(function));
            }

            if (channel == 1) {
                Ch1T2Function = function.Code;
            }
        }

        public int GetF1(int channel) {
            return channel == 1 ? Ch1F1 : 0;
        }

        public void SetF1(int channel, int value) {
            if (channel == 1) Ch1F1 = value;
        }

        public int GetDimOnoff(int channel) {
            return channel == 1 ? Ch1T1DimOnOff : 0;
        }

        public void SetDimOnoff(int channel, int value) {
            if (channel == 1) Ch1T1DimOnOff = value;
        }

        public int GetDimScene(int channel) {
            return channel == 1 ? Ch1T1DimScene : 0;
        }

        public void SetDimScene(int channel, int value) {
            if (channel == 1) Ch1T1DimScene = value;
        }

        public int GetDimRegulation(int channel) {
            return channel == 1 ? Ch1T1DimRegulation : 0;
        }

        public void SetDimRegulation(int channel, int value) {
            if (channel == 1) Ch1T1DimRegulation = value;
        }

        /// <summary>
        /// Only a stored 1 reads as true.
        /// </summary>
        public bool GetMemory(int channel) {
            return channel == 1 && Ch1T2Memory == 1;
        }

        public void SetMemory(int channel, bool value) {
            if (channel == 1) Ch1T2Memory = value ? 1 : 0;
        }

        public bool GetBlackout(int channel) {
            return channel == 1 && Ch1T2Blackout == 1;
        }

        public void SetBlackout(int channel, bool value) {
            if (channel == 1) Ch1T2Blackout = value ? 1 : 0;
        }

        public string Serialize() {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        public bool Normalize() {
            Ch1Name = Ch1Name?.Trim() ?? "";
            return true;
        }

        /// <summary>
        /// A null JSON string gives the defaults for deviceTag.
        /// </summary>
        public static Device15xxData Deserialize(string json, string deviceTag) {
            if (json == null) {
                return new Device15xxData(deviceTag);
            }

            return JsonConvert.DeserializeObject<Device15xxData>(json);
        }

        public static Device15xxData Deserialize(Device device) {
            if (device == null) {
                throw new ArgumentNullException(nameof(device));
            }

            if (device.Configuration == null) {
                return new Device15xxData(device.Tag);
            }

            return Deserialize(device.Configuration, device.Tag);
        }

        /// <summary>
        /// Loads the stored settings, or the defaults for the tag, and seeds the name from the
        /// device when nothing is stored. It then applies the channel bytes and writes the JSON
        /// back; nothing here saves the device.
        /// </summary>
        public static void UpdateDeviceConfiguration(Device device, int channel, byte[] data) {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (data == null) throw new ArgumentNullException(nameof(data));
            
            Device15xxData cfg = Deserialize(device);

            if (device.Configuration == null) {
                cfg.Ch1Name = device.Name;
            }
            
            cfg.UpdateChannel(device.Tag, channel, data);

            device.Configuration = cfg.Serialize();
        }
    }
}
