using System;
using LantaTix.Common;

namespace LantaTix.Configurations
{
    /// <summary>
    /// A device whose block holds only the flags and the clock.
    /// </summary>
    public class Device1C71Data
    {
        public DateTime DateAndTime { get; set; }

        public NfcCommonFlags ChronoRegFlags { get; set; }

        public int? SyncOffset { get; set; }

        public static readonly int InfoOffset = 0;
        public static readonly int ReadOffset = 128;
        public static readonly int WriteOffset = 320;

        public static readonly int InfoSize = 32;
        /// <summary>
        /// 10 bytes: the command, the flags, the CRC and six clock bytes.
        /// </summary>
        public static readonly int ConfigSize = 10;

        // Helpers

        public static bool IsPinEnabled(byte[] page1)
        {
            // Unlike the other devices, there is no check for null, length or an all-0xFF page, so
            // a short page throws.
            return ((page1[2] & 1) != 0);
        }

        public Device1C71Data()
        {
        }

        public Device1C71Data(byte[] config)
            : this()
        {
            if (config == null)
                throw new ArgumentNullException("config");
            SetConfigBytes(config);
        }

        // Performs conversion of internal reprezentation to NFC chip
        public byte[] GetConfigBytes(NfcCommand command, string pin)
        {
            byte[] rez = new byte[ConfigSize];

            // byte 0: command
            rez[0] = (byte)command;

            // byte 1: reserved, PIN flag, reserved, reserved, reserved, reserved, reserved, reserved
            rez[1] = (byte)ChronoRegFlags;

            // byte 2 and 3: PIN or FF FF
            rez[2] = rez[3] = 0;

            int pinHi, pinLo;
            if ((pin != null) && (pin.Length == 4))
            {
                if ((int.TryParse(pin.Substring(0, 2), out pinHi) == true) && (int.TryParse(pin.Substring(2, 2), out pinLo) == true))
                {
                    rez[1] |= 0x01;
                    rez[2] = (byte)pinLo;
                    rez[3] = (byte)pinHi;
                }
            }

            // byte 4: time hour
            // byte 5: time minutes
            // byte 6: time seconds
            // byte 7: time years
            // byte 8: time months
            // byte 9: time days
            rez[4] = (byte)DateAndTime.Hour;
            rez[5] = (byte)DateAndTime.Minute;
            rez[6] = (byte)DateAndTime.Second;
            rez[7] = (byte)(DateAndTime.Year % 100);
            rez[8] = (byte)DateAndTime.Month;
            rez[9] = (byte)DateAndTime.Day;

            // The CRC covers all ten bytes and then replaces the PIN placeholder in bytes 2 and 3.
            BitUtils.PutInt16(BitUtils.CRC16(rez, 0), rez, 2);

            return rez;
        }

        // Performs conversion of NFC chip representation to internal reprezentation
        public void SetConfigBytes(byte[] config)
        {
            // byte 1: reserved, PIN flag, reserved, reserved, reserved, reserved, reserved, reserved
            ChronoRegFlags = (NfcCommonFlags)config[1];
        }
    }
}
