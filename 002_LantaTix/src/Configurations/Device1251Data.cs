/*
 * Converts a device's clock, flag byte and eight 48-bit program words to and from a 60-byte
 * configuration block. GetConfigBytes writes the block in this order: command, flags, PIN, date
 * and time, then the program words in slot order 6, 7, 1, 2, 3, 4, 5, 0. It finishes with a CRC16
 * stored at offset 2. SetConfigBytes reads back only the flags and program words, so DateAndTime
 * goes out to the block but is never restored from it. ProgramIndex, IsProgramWeekly and
 * LegalTimeZoneIndex read and edit bits of ChronoRegFlags, and the command given to GetConfigBytes
 * can override the weekly bit in the output.
 */
using System;
using LantaTix.Common;

namespace LantaTix.Configurations
{
    public class Device1251Data
    {
        /// <summary>
        /// Only the hour, minute, second, two-digit year, month and day reach the block;
        /// SetConfigBytes does not restore this value.
        /// </summary>
        public DateTime DateAndTime { get; set; }

        /// <summary>
        /// Raw flag byte copied to block byte 1; the weekly-program and legal-time properties read
        /// and change its bits in place.
        /// </summary>
        public NfcCommonFlags ChronoRegFlags { get; set; }

        /// <summary>
        /// Each value is carried as its low 48 bits in six bytes, lowest first; the constructor
        /// allocates the array and SetConfigBytes writes into it by index, so it must keep at least
        /// eight elements.
        /// </summary>
        public long[] Program { get; set; }

        public int? SyncOffset { get; set; }

        public static readonly int InfoOffset = 0;
        public static readonly int ReadOffset = 32;
        public static readonly int WriteOffset = 256;

        public static readonly int InfoSize = 32;
        /// <summary>
        /// Length of the block GetConfigBytes builds: 10 header bytes plus 8 × 6 program bytes end
        /// at index 57, so bytes 58 and 59 stay 0.
        /// </summary>
        public static readonly int ConfigSize = 60;

        // Helpers

        public static bool IsPinEnabled(byte[] page1)
        {
            // A null or short page, or one whose first four bytes are all 0xFF, counts as no PIN;
            // otherwise bit 0 of byte 2 decides, so 00 00 01 00 gives true.
            if ((page1 == null) || (page1.Length < 4))
                return false;
            if ((page1[0] == 0xFF) && (page1[1] == 0xFF) && (page1[2] == 0xFF) && (page1[3] == 0xFF))
                return false;

            return ((page1[2] & 1) != 0);
        }

        public Device1251Data()
        {
            // Eight slots, all 0 by default, matching the indices GetConfigBytes and
            // SetConfigBytes use.
            Program = new long[8];
        }

        public Device1251Data(byte[] config)
            : this()
        {
            // A config shorter than 58 bytes passes this check but makes SetConfigBytes throw
            // IndexOutOfRangeException.
            if (config == null)
                throw new ArgumentNullException("config");
            SetConfigBytes(config);
        }

        // Performs conversion of internal reprezentation to NFC chip
        public byte[] GetConfigBytes(NfcCommand command, string pin)
        {
            // A new array starts all zero, so any byte not written below stays 0.
            byte[] rez = new byte[ConfigSize];

            // byte 0: command
            rez[0] = (byte)command;

            // byte 1: reserved, PIN flag, reserved, reserved, reserved, reserved, reserved, reserved
            rez[1] = (byte)ChronoRegFlags;
            // Only the output byte changes; ChronoRegFlags keeps its own weekly bit.
            // UpdateProgDaily clears the bit and UpdateProgWeekly sets it, so the block agrees
            // with the command; other commands pass the flags through unchanged.
            if (command == NfcCommand.UpdateProgDaily)
                rez[1] &= 0xFF ^ (byte)NfcCommonFlags.ProgWeekly;
            if (command == NfcCommand.UpdateProgWeekly)
                rez[1] |= (byte)NfcCommonFlags.ProgWeekly;

            // byte 2 and 3: PIN or FF FF
            rez[2] = rez[3] = 0;

            int pinHi, pinLo;
            // The PIN must have four characters, and each two-character half must parse as an
            // integer; otherwise the flag byte is left as it is and bytes 2 and 3 stay 0. For
            // "1234", pinHi is 12 and pinLo is 34, giving byte 2 = 34, byte 3 = 12 and bit 0 of
            // byte 1 set.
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
            // Only two year digits fit, so 2024 is sent as 24.
            rez[7] = (byte)(DateAndTime.Year % 100);
            rez[8] = (byte)DateAndTime.Month;
            rez[9] = (byte)DateAndTime.Day;

            // Each program word is split into six bytes, lowest first, and bits 48 to 63 are
            // dropped, so 0x010203040506 becomes 06 05 04 03 02 01.
            long t64;
            t64 = Program[6];
            rez[10] = (byte)(t64 & 0xFF);
            rez[11] = (byte)((t64 >> 8) & 0xFF);
            rez[12] = (byte)((t64 >> 16) & 0xFF);
            rez[13] = (byte)((t64 >> 24) & 0xFF);
            rez[14] = (byte)((t64 >> 32) & 0xFF);
            rez[15] = (byte)((t64 >> 40) & 0xFF);

            t64 = Program[7];
            rez[16] = (byte)(t64 & 0xFF);
            rez[17] = (byte)((t64 >> 8) & 0xFF);
            rez[18] = (byte)((t64 >> 16) & 0xFF);
            rez[19] = (byte)((t64 >> 24) & 0xFF);
            rez[20] = (byte)((t64 >> 32) & 0xFF);
            rez[21] = (byte)((t64 >> 40) & 0xFF);

            // After slots 6 and 7, slots 1 to 5 follow in order and slot 0 comes last;
            // SetConfigBytes must read the same offsets.
            t64 = Program[1];
            rez[22] = (byte)(t64 & 0xFF);
            rez[23] = (byte)((t64 >> 8) & 0xFF);
            rez[24] = (byte)((t64 >> 16) & 0xFF);
            rez[25] = (byte)((t64 >> 24) & 0xFF);
            rez[26] = (byte)((t64 >> 32) & 0xFF);
            rez[27] = (byte)((t64 >> 40) & 0xFF);

            t64 = Program[2];
            rez[28] = (byte)(t64 & 0xFF);
            rez[29] = (byte)((t64 >> 8) & 0xFF);
            rez[30] = (byte)((t64 >> 16) & 0xFF);
            rez[31] = (byte)((t64 >> 24) & 0xFF);
            rez[32] = (byte)((t64 >> 32) & 0xFF);
            rez[33] = (byte)((t64 >> 40) & 0xFF);

            t64 = Program[3];
            rez[34] = (byte)(t64 & 0xFF);
            rez[35] = (byte)((t64 >> 8) & 0xFF);
            rez[36] = (byte)((t64 >> 16) & 0xFF);
            rez[37] = (byte)((t64 >> 24) & 0xFF);
            rez[38] = (byte)((t64 >> 32) & 0xFF);
            rez[39] = (byte)((t64 >> 40) & 0xFF);

            t64 = Program[4];
            rez[40] = (byte)(t64 & 0xFF);
            rez[41] = (byte)((t64 >> 8) & 0xFF);
            rez[42] = (byte)((t64 >> 16) & 0xFF);
            rez[43] = (byte)((t64 >> 24) & 0xFF);
            rez[44] = (byte)((t64 >> 32) & 0xFF);
            rez[45] = (byte)((t64 >> 40) & 0xFF);

            t64 = Program[5];
            rez[46] = (byte)(t64 & 0xFF);
            rez[47] = (byte)((t64 >> 8) & 0xFF);
            rez[48] = (byte)((t64 >> 16) & 0xFF);
            rez[49] = (byte)((t64 >> 24) & 0xFF);
            rez[50] = (byte)((t64 >> 32) & 0xFF);
            rez[51] = (byte)((t64 >> 40) & 0xFF);

            // the first element of the program array is the last programming semester
            t64 = Program[0];
            rez[52] = (byte)(t64 & 0xFF);
            rez[53] = (byte)((t64 >> 8) & 0xFF);
            rez[54] = (byte)((t64 >> 16) & 0xFF);
            rez[55] = (byte)((t64 >> 24) & 0xFF);
            rez[56] = (byte)((t64 >> 32) & 0xFF);
            rez[57] = (byte)((t64 >> 40) & 0xFF);

            // BitUtils.CRC16 runs on the filled buffer from index 0 and PutInt16 stores its result
            // at index 2, so this has to stay the last write.
            BitUtils.PutInt16(BitUtils.CRC16(rez, 0), rez, 2);

            return rez;
        }

        // Performs conversion of NFC chip representation to internal reprezentation
        public void SetConfigBytes(byte[] config)
        {
            // byte 1: reserved, PIN flag, reserved, reserved, reserved, reserved, reserved, reserved
            ChronoRegFlags = (NfcCommonFlags)config[1];

            // program
            Program[6] = config[10] | ((long)config[11] << 8) | ((long)config[12] << 16) | ((long)config[13] << 24)
                | ((long)config[14] << 32) | ((long)config[15] << 40);
            // Each byte is zero-extended before shifting, so the result lies between 0 and 2^48 -
            // 1, matching the six bytes GetConfigBytes wrote for this slot.
            Program[7] = config[16] | ((long)config[17] << 8) | ((long)config[18] << 16) | ((long)config[19] << 24)
                | ((long)config[20] << 32) | ((long)config[21] << 40);
            Program[1] = config[22] | ((long)config[23] << 8) | ((long)config[24] << 16) | ((long)config[25] << 24)
                | ((long)config[26] << 32) | ((long)config[27] << 40);
            Program[2] = config[28] | ((long)config[29] << 8) | ((long)config[30] << 16) | ((long)config[31] << 24)
                | ((long)config[32] << 32) | ((long)config[33] << 40);
            Program[3] = config[34] | ((long)config[35] << 8) | ((long)config[36] << 16) | ((long)config[37] << 24)
                | ((long)config[38] << 32) | ((long)config[39] << 40);
            Program[4] = config[40] | ((long)config[41] << 8) | ((long)config[42] << 16) | ((long)config[43] << 24)
                | ((long)config[44] << 32) | ((long)config[45] << 40);
            Program[5] = config[46] | ((long)config[47] << 8) | ((long)config[48] << 16) | ((long)config[49] << 24)
                | ((long)config[50] << 32) | ((long)config[51] << 40);

            // the first element of the program array is the last programming semester
            Program[0] = config[52] | ((long)config[53] << 8) | ((long)config[54] << 16) | ((long)config[55] << 24)
                | ((long)config[56] << 32) | ((long)config[57] << 40);
        }

        /// <summary>
        /// Numeric form of the weekly bit: 1 when ProgWeekly is set, 0 otherwise.
        /// </summary>
        public int ProgramIndex
        {
            get
            {
                if ((ChronoRegFlags & NfcCommonFlags.ProgWeekly) != 0)
                    return 1;
                else
                    return 0;
            }
            set
            {
                // Clears ProgWeekly while keeping the other low flag bits, then adds it back only
                // for 1; any other value throws before ChronoRegFlags is assigned, so the flags
                // stay unchanged.
                NfcCommonFlags t = ChronoRegFlags & ((NfcCommonFlags)(0xFF ^ (byte)NfcCommonFlags.ProgWeekly));
                switch (value)
                {
                    case 0:
                        break;
                    case 1:
                        t |= NfcCommonFlags.ProgWeekly;
                        break;
                    default:
                        throw new IndexOutOfRangeException("value out of allowed range [0,1]");
                }
                ChronoRegFlags = t;
            }
        }

        public int LegalTimeZoneIndex
        {
            // Bits are tested in the order Off, Europe, Brazil, Australia, and the first one set
            // wins, so Europe plus Brazil reads as 1. With none set the result is 0, the same as
            // Off.
            get
            {
                if ((ChronoRegFlags & NfcCommonFlags.LegalTimeOff) != 0)
                    return 0;
                else if ((ChronoRegFlags & NfcCommonFlags.LegalTimeEurope) != 0)
                    return 1;
                else if ((ChronoRegFlags & NfcCommonFlags.LegalTimeBrazil) != 0)
                    return 2;
                else if ((ChronoRegFlags & NfcCommonFlags.LegalTimeAustralia) != 0)
                    return 3;
                else
                    return 0;
            }
            set
            {
                // Drops the four legal-time flags from a copy of the flags and keeps the rest, so
                // only the flag chosen below is added. Values outside 0 to 3 throw and leave
                // ChronoRegFlags untouched.
                NfcCommonFlags t = ChronoRegFlags & ((NfcCommonFlags)(0xFF ^ (byte)NfcCommonFlags.LegalTimeAustralia ^ (byte)NfcCommonFlags.LegalTimeBrazil ^ (byte)NfcCommonFlags.LegalTimeEurope ^ (byte)NfcCommonFlags.LegalTimeOff));
                switch (value)
                {
                    case 0:
                        t |= NfcCommonFlags.LegalTimeOff;
                        break;
                    case 1:
                        t |= NfcCommonFlags.LegalTimeEurope;
                        break;
                    case 2:
                        t |= NfcCommonFlags.LegalTimeBrazil;
                        break;
                    case 3:
                        t |= NfcCommonFlags.LegalTimeAustralia;
                        break;
                    default:
                        throw new IndexOutOfRangeException("value out of allowed range [0,3]");
                }
                ChronoRegFlags = t;
            }
        }

        /// <summary>
        /// Reads the same ProgWeekly bit as ProgramIndex, so setting either one changes the other.
        /// </summary>
        public bool IsProgramWeekly
        {
            get
            {
                return (ChronoRegFlags & NfcCommonFlags.ProgWeekly) != 0;
            }
            set
            {
                if (value == true)
                {
                    ChronoRegFlags |= NfcCommonFlags.ProgWeekly;
                }
                else
                {
                    // The mask is 0xFF without the weekly bit, which keeps the other low flag
                    // bits.
                    ChronoRegFlags &= (NfcCommonFlags)(0xFF ^ (byte)NfcCommonFlags.ProgWeekly);
                }
            }
        }
    }
}
