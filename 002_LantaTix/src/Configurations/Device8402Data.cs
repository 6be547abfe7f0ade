using System;
using LantaTix.Common;

namespace LantaTix.Configurations
{
    /// <summary>
    /// Settings of one two-channel device, with the byte layout used to write it over NFC and to
    /// read it back.
    /// </summary>
    public class Device8402Data
    {
        // Ch1 properties

        public int Ch1Function { get; set; }
        public int Ch1Scale1 { get; set; }
        public int Ch1Scale2 { get; set; }
        public int Ch1CountMode { get; set; }
        public int Ch1Pause { get; set; }

        public int Ch1T1 { get; set; }
        public int Ch1T2 { get; set; }
        public int Ch1Reset { get; set; }

        // Ch2 properties

        public int Ch2Function { get; set; }
        public int Ch2Scale1 { get; set; }
        public int Ch2Scale2 { get; set; }
        public int Ch2CountMode { get; set; }
        public int Ch2Pause { get; set; }

        public int Ch2T1 { get; set; }
        public int Ch2T2 { get; set; }
        public int Ch2Reset { get; set; }

        // Firmware version properties

        public int FirmwareVersion { get; set; }
        public int Ch1MinimumFirmwareVersion { get; set; }
        public int Ch2MinimumFirmwareVersion { get; set; }

        /// <summary>
        /// Offsets of the info, read and write areas; this class never uses them itself, so callers
        /// supply them.
        /// </summary>
        public static readonly int InfoOffset = 0;
        public static readonly int ReadOffset = 32;
        public static readonly int WriteOffset = 96;

        /// <summary>
        /// Index inside the info page that GetFirmwareVersion inspects.
        /// </summary>
        public static readonly int FirmwareVersionOffset = 1;
        public static readonly int FirmwareVersionPageOffset = 24;
        public static readonly int DefaultFirmwareVersion = 0;

        public static readonly int InfoSize = 32;
        /// <summary>
        /// Every block this class writes or reads is 28 bytes, and the constructor rejects a
        /// shorter one.
        /// </summary>
        public static readonly int ConfigSize = 28;

        // Helpers

        public static bool IsPinEnabled(byte[] page)
        {
            // A null or short page counts as "no PIN", so the caller gets no exception.
            if ((page == null) || (page.Length < 4))
                return false;
            // All four bytes at 0xFF count as "no PIN", whatever bit 0 of byte 2 holds.
            if ((page[0] == 0xFF) && (page[1] == 0xFF) && (page[2] == 0xFF) && (page[3] == 0xFF))
                return false;

            return ((page[2] & 1) != 0);
        }

        /// <summary>
        /// Returns -1 when the page is unusable, 0 when the firmware byte is 0xFF and 1 for any
        /// other value, so the result only ever has two real levels.
        /// </summary>
        public static int GetFirmwareVersion(byte[] page)
        {
            if ((page == null) || (page.Length < 4))
                return -1;

            if (page[FirmwareVersionOffset] == 0xFF)
                return 0;
            else
                return 1;
        }

        /// <summary>
        /// Function and scales start at 1, since Validate rejects a function of 0 and scale 0 falls
        /// to the default branch and converts every time to 0.
        /// </summary>
        public Device8402Data()
        {
            Ch1Function = 1;
            Ch2Function = 1;
            Ch1Scale1 = 1;
            Ch1Scale2 = 1;
            Ch2Scale1 = 1;
            Ch2Scale2 = 1;
            FirmwareVersion = DefaultFirmwareVersion;
            Ch1MinimumFirmwareVersion = FirmwareVersion;
            Ch2MinimumFirmwareVersion = FirmwareVersion;
        }

        public Device8402Data(byte[] config, int firmwareVersion)
        {
            // A short array also throws ArgumentNullException, not only a null one.
            if ((config == null) || (config.Length < ConfigSize))
                throw new ArgumentNullException("config");

            SetConfigBytes(config, firmwareVersion);
        }

        // Performs conversion of internal reprezentation to NFC chip
        public byte[] GetConfigBytes(NfcCommand command, string pin)
        {
            // Bytes 22 to 25 are never set and stay 0.
            byte[] rez = new byte[ConfigSize];

            // byte 0: command
            rez[0] = (byte)command;

            // byte 1: reserved, PIN flag, reserved, reserved, reserved, reserved, reserved, reserved
            // byte 2 and 3: PIN or FF FF
            rez[1] = 0;
            // Bytes 2 and 3 are only a placeholder for the PIN here; whatever they hold, the CRC
            // written at the end replaces them.
            rez[2] = rez[3] = 0;

            int pinHi, pinLo;
            // The PIN is taken as two two-digit numbers, for example "1234" gives pinHi 12 and
            // pinLo 34. Any other length, or a part that does not parse, leaves the PIN flag
            // cleared.
            if ((pin != null) && (pin.Length == 4))
            {
                if ((int.TryParse(pin.Substring(0, 2), out pinHi) == true) && (int.TryParse(pin.Substring(2, 2), out pinLo) == true))
                {
                    rez[1] |= 0x01;
                    rez[2] = (byte)pinLo;
                    rez[3] = (byte)pinHi;
                }
            }

            // byte 4: channel 1 operation mode
            // byte 5: channel 1 min/s display mode
            // byte 6: channel 1 min/s display mode
            // byte 7: channel 1 operating mode
            // byte 8: channel 1 pause switch
            rez[4] = (byte)Ch1Function;
            rez[5] = (byte)Ch1Scale1;
            rez[6] = (byte)Ch1Scale2;
            rez[7] = (byte)Ch1CountMode;
            rez[8] = (byte)Ch1Pause;

            // byte 9: Ch1 counter 1 fixed value(L, H)
            // byte 11: Ch1 counter 2 fixed value(L, H)
            byte[] t16 = new byte[2];
            // Counter values go high byte first: t16[1] lands at the lower address and t16[0] at
            // the next. SetConfigBytes puts them back in the same swapped order.
            BitUtils.PutInt16(ScaleToDevice(Ch1Scale1, Ch1T1), t16, 0);
            rez[9] = t16[1];
            rez[10] = t16[0];

            BitUtils.PutInt16(ScaleToDevice(Ch1Scale2, Ch1T2), t16, 0);
            rez[11] = t16[1];
            rez[12] = t16[0];

            // byte 13: channel 2 operation mode
            // byte 14: channel 2 min/s display mode
            // byte 15: channel 2 min/s display mode
            // byte 16: channel 2 operating mode
            // byte 17: channel 2 pause switch
            rez[13] = (byte)Ch2Function;
            rez[14] = (byte)Ch2Scale1;
            rez[15] = (byte)Ch2Scale2;
            rez[16] = (byte)Ch2CountMode;
            rez[17] = (byte)Ch2Pause;

            // byte 18: Ch2 counter 1 fixed value(L, H)
            // byte 20: Ch2 counter 2 fixed value(L, H)
            BitUtils.PutInt16(ScaleToDevice(Ch2Scale1, Ch2T1), t16, 0);
            rez[18] = t16[1];
            rez[19] = t16[0];

            BitUtils.PutInt16(ScaleToDevice(Ch2Scale2, Ch2T2), t16, 0);
            rez[20] = t16[1];
            rez[21] = t16[0];

            // byte 26: channel 1 reset (0 - Off, 1 - On)
            // byte 27: channel 2 reset
            rez[26] = (byte)Ch1Reset;
            rez[27] = (byte)Ch2Reset;

            // The CRC is taken over the finished block and then written at offset 2, so every
            // field must be in place before this line.
            BitUtils.PutInt16(BitUtils.CRC16(rez, 0), rez, 2);

            return rez;
        }

        // Performs conversion of NFC chip representation to internal reprezentation
        public void SetConfigBytes(byte[] config, int? firmwareVersion)
        {
            if (firmwareVersion != null)
            {
                // 0xFF, the value of an unprogrammed page, is read as firmware version 0.
                FirmwareVersion = (firmwareVersion == 0xFF) ? 0 : (int)firmwareVersion;
                Ch1MinimumFirmwareVersion = FirmwareVersion;
                Ch2MinimumFirmwareVersion = FirmwareVersion;
            }

            // byte 4: channel 1 operation mode
            // byte 5: channel 1 min/s display mode
            // byte 6: channel 1 min/s display mode
            // byte 7: channel 1 operating mode
            // byte 8: channel 1 pause switch
            Ch1Function = config[4];
            Ch1Scale1 = config[5];
            Ch1Scale2 = config[6];
            Ch1CountMode = config[7];
            Ch1Pause = config[8];

            // byte 9: Ch1 counter 1 fixed value(L, H)
            // byte 11: Ch1 counter 2 fixed value(L, H)
            byte[] t16 = new byte[2];
            t16[0] = config[10];
            t16[1] = config[9];
            // Scale 1 reads the raw value 123 as 12 * 10 + 3 = 123 tenths.
            Ch1T1 = ScaleFromDevice(Ch1Scale1, BitUtils.GetInt16(t16, 0));
            t16[0] = config[12];
            t16[1] = config[11];
            Ch1T2 = ScaleFromDevice(Ch1Scale2, BitUtils.GetInt16(t16, 0));

            // byte 13: channel 2 operation mode
            // byte 14: channel 2 min/s display mode
            // byte 15: channel 2 min/s display mode
            // byte 16: channel 2 operating mode
            // byte 17: channel 2 pause switch
            Ch2Function = config[13];
            Ch2Scale1 = config[14];
            Ch2Scale2 = config[15];
            Ch2CountMode = config[16];
            Ch2Pause = config[17];

            // byte 18: Ch2 counter 1 fixed value(L, H)
            // byte 20: Ch2 counter 2 fixed value(L, H)
            t16[0] = config[19];
            t16[1] = config[18];
            Ch2T1 = ScaleFromDevice(Ch2Scale1, BitUtils.GetInt16(t16, 0));
            t16[0] = config[21];
            t16[1] = config[20];
            Ch2T2 = ScaleFromDevice(Ch2Scale2, BitUtils.GetInt16(t16, 0));

            // byte 26: channel 1 reset (0 - Off, 1 - On)
            // byte 27: channel 2 reset
            Ch1Reset = config[26];
            Ch2Reset = config[27];
        }

        /// <summary>
        /// Scales and times are not checked here; an out-of-range scale is only caught by
        /// conversion, which turns it into 0.
        /// </summary>
        public bool Validate()
        {
            if ((Ch1Function < 1) || (Ch1Function > 30))
                return false;
            if ((Ch2Function < 1) || (Ch2Function > 30))
                return false;

            if ((Ch1CountMode < 0) || (Ch1CountMode > 1))
                return false;
            if ((Ch2CountMode < 0) || (Ch2CountMode > 1))
                return false;

            if ((Ch1Pause < 0) || (Ch1Pause > 1))
                return false;
            if ((Ch2Pause < 0) || (Ch2Pause > 1))
                return false;

            if ((Ch1Reset < 0) || (Ch1Reset > 1))
                return false;
            if ((Ch2Reset < 0) || (Ch2Reset > 1))
                return false;

            return true;
        }

        // Helper metods

        private static int ScaleToDevice(int scale, int value)
        {
            int intValue, decValue;
            int time = value / 10;

            switch (scale)
            {
                case 1: // sec/10
                    decValue = time;
                    intValue = value % 10;
                    break;
                case 2: // sec/sec
                    decValue = 0;
                    intValue = time;
                    break;
                case 3: // min/10
                    decValue = time / 60;
                    intValue = time % 60;
                    break;
                case 4: // min/min
                    decValue = 0;
                    intValue = time / 60;
                    break;
                case 5: // h/10
                    decValue = time / 3600;
                    intValue = (time % 3600) / 60;
                    break;
                case 6: // h/h
                    decValue = 0;
                    intValue = time / 3600;
                    break;
                default:
                    return 0;
            }

            int dummy = (scale == 1) ? 0x0A : 0x64;
            return decValue * dummy + intValue;
        }

        /// <summary>
        /// Inverse of ScaleToDevice, giving tenths of a second: at scale 3 the raw value 630 gives
        /// (6 * 60 + 30) * 10 = 3900.
        /// </summary>
        private static int ScaleFromDevice(int scale, int value)
        {
            int decInt = value / ((scale == 1) ? 0x0A : 0x64);
            int dummy = value % ((scale == 1) ? 0x0A : 0x64);

            switch (scale)
            {
                case 1:
                    return decInt * 10 + dummy;
                case 2:
                    return value * 10;
                case 3:
                    return (decInt * 60 + dummy) * 10;
                case 4:
                    return value * 60 * 10;
                case 5:
                    return (decInt * 3600 + dummy * 60) * 10;
                case 6:
                    return value * 3600 * 10;
                default:
                    return 0;
            }
        }
    }
}
