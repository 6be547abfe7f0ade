/*
 * Holds a device's clock, flags, location, twilight offsets, light switching times and holiday
 * dates, and converts them to and from a 32-byte configuration block. GetConfigBytes writes the
 * command, flags, PIN, date and time, country, a postal-code byte, time zone, coordinates,
 * offsets, switching times and holiday dates, then stores a CRC16 at offset 2. The postal byte
 * depends on Country. Manual mode (16) writes 100, the UK (6) writes a row index of
 * UkPostalCodeMapping, and other countries write the first two digits of PostalCode.
 * SetConfigBytes reads the same offsets back, apart from the clock and PIN bytes, and turns the
 * postal byte back into text.
 */
using System;
using LantaTix.Common;

namespace LantaTix.Configurations
{
    public class Device1281Data
    {
        /// <summary>
        /// Sent as hour, minute, second, two-digit year, month and day; it is never read back from
        /// a block.
        /// </summary>
        public DateTime DateAndTime { get; set; }

        /// <summary>
        /// Raw flag byte at block byte 1; LegalTimeZoneIndex edits its legal-time bits in place.
        /// </summary>
        public NfcCommonFlags ChronoRegFlags { get; set; }

        /// <summary>
        /// Country code at block byte 10; it also selects how PostalCode is encoded (see CountryUk
        /// and IsManualModeEnabled).
        /// </summary>
        public byte Country { get; set; }
        /// <summary>
        /// For the UK this is a key from the first column of UkPostalCodeMapping, such as "AB". For
        /// other countries only its first two characters are used, and they must parse as a number.
        /// When read back, a non-UK value is the byte formatted with at least two digits, so 7
        /// becomes "07".
        /// </summary>
        public string PostalCode { get; set; }
        /// <summary>
        /// Stored as the raw byte, so -4 is written as 0xFC and comes back as -4 through the sbyte
        /// cast.
        /// </summary>
        public sbyte TimeZone { get; set; }   // in 15 minute units

        /// <summary>
        /// Written and read as a two-byte value at bytes 16 and 17; 51.50 degrees is held as 5150.
        /// </summary>
        public int Lat { get; set; } // in 1/100 degrees
        /// <summary>
        /// Stored the same way as Lat, at bytes 18 and 19.
        /// </summary>
        public int Lng { get; set; }

        /// <summary>
        /// Raw byte at block byte 20; a negative offset keeps its bit pattern there.
        /// </summary>
        public sbyte OffsetDawn { get; set; }    // in 15 minutes
        public sbyte OffsetDusk { get; set; }    // in 15 minutes

        /// <summary>
        /// Written with PutInt16 at bytes 24 and 25 and read back with GetInt16; the constructor
        /// starts it at -5.
        /// </summary>
        public int TimeOff { get; set; }        // in 5 minutes
        /// <summary>
        /// Same encoding as TimeOff at bytes 26 and 27, also starting at -5.
        /// </summary>
        public int TimeOn { get; set; }

        /// <summary>
        /// Copied unchanged to byte 28 and back.
        /// </summary>
        public byte HolidayMonthOff { get; set; }
        public byte HolidayDayOff { get; set; }
        public byte HolidayMonthOn { get; set; }
        public byte HolidayDayOn { get; set; }

        /// <summary>
        /// Not part of the byte block: neither conversion method reads or writes it.
        /// </summary>
        public bool IsHolidayModeEnabled { get; set; }

        public int? SyncOffset { get; set; }

        public static readonly int InfoOffset = 0;
        public static readonly int ReadOffset = 32;
        public static readonly int WriteOffset = 256;

        public static readonly int InfoSize = 32;
        /// <summary>
        /// Block length: GetConfigBytes assigns or leaves zero every byte from 0 to 31, and
        /// SetConfigBytes reads up to index 31.
        /// </summary>
        public static readonly int ConfigSize = 32;

        /// <summary>
        /// Country code for which the postal byte is a row index into UkPostalCodeMapping, in both
        /// directions.
        /// </summary>
        public const int CountryUk = 6;

        /// <summary>
        /// The row index is the number stored in block byte 11. Column 0 is the area code, matched
        /// exactly against PostalCode, and column 1 is its place name. AB is row 0, AL is 1 and B
        /// is 2, so inserting or reordering rows changes what bytes already stored on devices
        /// decode to.
        /// </summary>
        public static readonly string[][] UkPostalCodeMapping =
        {
            new string[] { "AB", "Aberdeen" },
            new string[] { "AL", "St Albans" },
            new string[] { "B", "Birmingham" },
            new string[] { "BA", "Bath" },
            new string[] { "BB", "Blackburn" },
            new string[] { "BD", "Bradford" },
            new string[] { "BH", "Bournemouth" },
            new string[] { "BL", "Bolton" },
            new string[] { "BN", "Brighton" },
            new string[] { "BR", "Bromley" },
            new string[] { "BS", "Bristol" },
            new string[] { "BT", "Northern Ireland" },
            new string[] { "CA", "Carlisle" },
            new string[] { "CB", "Cambridge" },
            new string[] { "CF", "Cardiff" },
            new string[] { "CH", "Chester" },
            new string[] { "CM", "Chelmsford" },
            new string[] { "CO", "Colchester" },
            new string[] { "CR", "Croydon" },
            new string[] { "CT", "Canterbury" },
            new string[] { "CV", "Coventry" },
            new string[] { "CW", "Crewe" },
            new string[] { "DA", "Dartford" },
            new string[] { "DD", "Dundee" },
            new string[] { "DE", "Derby" },
            new string[] { "DG", "Dumfries[1]" },
            new string[] { "DH", "Durham" },
            new string[] { "DL", "Darlington" },
            new string[] { "DN", "Doncaster" },
            new string[] { "DT", "Dorchester" },
            new string[] { "DY", "Dudley" },
            new string[] { "E", "London E" },
            new string[] { "EC", "London EC" },
            new string[] { "EH", "Edinburgh" },
            new string[] { "EN", "Enfield" },
            new string[] { "EX", "Exeter" },
            new string[] { "FK", "Falkirk and Stirling" },
            new string[] { "FY", "Blackpool[1]" },
            new string[] { "G", "Glasgow" },
            new string[] { "GL", "Gloucester" },
            new string[] { "GU", "Guildford" },
            new string[] { "HA", "Harrow" },
            new string[] { "HD", "Huddersfield" },
            new string[] { "HG", "Harrogate" },
            new string[] { "HP", "Hemel Hempstead" },
            new string[] { "HR", "Hereford" },
            new string[] { "HS", "Outer Hebrides[1]" },
            new string[] { "HU", "Hull" },
            new string[] { "HX", "Halifax" },
            new string[] { "IG", "Ilford[1]" },
            new string[] { "IP", "Ipswich" },
            new string[] { "IV", "Inverness" },
            new string[] { "KA", "Kilmarnock" },
            new string[] { "KT", "Kingston upon Thames" },
            new string[] { "KW", "Kirkwall" },
            new string[] { "KY", "Kirkcaldy" },
            new string[] { "L", "Liverpool" },
            new string[] { "LA", "Lancaster" },
            new string[] { "LD", "Llandrindod Wells[1]" },
            new string[] { "LE", "Leicester" },
            new string[] { "LL", "Llandudno" },
            new string[] { "LN", "Lincoln" },
            new string[] { "LS", "Leeds" },
            new string[] { "LU", "Luton" },
            new string[] { "M", "Manchester" },
            new string[] { "ME", "Rochester[1]" },
            new string[] { "MK", "Milton Keynes" },
            new string[] { "ML", "Motherwell" },
            new string[] { "N", "London N" },
            new string[] { "NE", "Newcastle upon Tyne" },
            new string[] { "NG", "Nottingham" },
            new string[] { "NN", "Northampton" },
            new string[] { "NP", "Newport" },
            new string[] { "NR", "Norwich" },
            new string[] { "NW", "London NW" },
            new string[] { "OL", "Oldham" },
            new string[] { "OX", "Oxford" },
            new string[] { "PA", "Paisley" },
            new string[] { "PE", "Peterborough" },
            new string[] { "PH", "Perth" },
            new string[] { "PL", "Plymouth" },
            new string[] { "PO", "Portsmouth" },
            new string[] { "PR", "Preston" },
            new string[] { "RG", "Reading" },
            new string[] { "RH", "Redhill" },
            new string[] { "RM", "Romford" },
            new string[] { "S", "Sheffield" },
            new string[] { "SA", "Swansea" },
            new string[] { "SE", "London SE" },
            new string[] { "SG", "Stevenage" },
            new string[] { "SK", "Stockport" },
            new string[] { "SL", "Slough" },
            new string[] { "SM", "Sutton[1]" },
            new string[] { "SN", "Swindon" },
            new string[] { "SO", "Southampton" },
            new string[] { "SP", "Salisbury[1]" },
            new string[] { "SR", "Sunderland" },
            new string[] { "SS", "Southend-on-Sea" },
            new string[] { "ST", "Stoke-on-Trent" },
            new string[] { "SW", "London SW" },
            new string[] { "SY", "Shrewsbury" },
            new string[] { "TA", "Taunton" },
            new string[] { "TD", "Galashiels[1]" },
            new string[] { "TF", "Telford" },
            new string[] { "TN", "Tonbridge[1]" },
            new string[] { "TQ", "Torquay" },
            new string[] { "TR", "Truro" },
            new string[] { "TS", "Cleveland[1]" },
            new string[] { "TW", "Twickenham" },
            new string[] { "UB", "Southall[1]" },
            new string[] { "W", "London W" },
            new string[] { "WA", "Warrington" },
            new string[] { "WC", "London WC" },
            new string[] { "WD", "Watford" },
            new string[] { "WF", "Wakefield" },
            new string[] { "WN", "Wigan" },
            new string[] { "WR", "Worcester" },
            new string[] { "WS", "Walsall" },
            new string[] { "WV", "Wolverhampton" },
            new string[] { "YO", "York" },
            new string[] { "ZE", "Lerwick[1]" }
        };

        // Helpers

        public int LegalTimeZoneIndex
        {
            // Flags are tested in the order Off, Europe, Brazil, Australia, and the first one set
            // wins; with none set the index is 0, the same as Off.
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
                // Removes the four legal-time flags from a copy while keeping every other low flag
                // bit, so only the zone chosen below ends up added.
                NfcCommonFlags t = ChronoRegFlags & ((NfcCommonFlags)(0xFF ^ (byte)NfcCommonFlags.LegalTimeAustralia ^ (byte)NfcCommonFlags.LegalTimeBrazil ^ (byte)NfcCommonFlags.LegalTimeEurope ^ (byte)NfcCommonFlags.LegalTimeOff));
                // A value outside 0 to 3 throws before ChronoRegFlags is assigned, leaving the
                // flags as they were.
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

        public static bool IsPinEnabled(byte[] page1)
        {
            // A null or short page, or one with all four first bytes 0xFF, counts as no PIN;
            // otherwise bit 0 of byte 2 decides.
            if ((page1 == null) || (page1.Length < 4))
                return false;
            if ((page1[0] == 0xFF) && (page1[1] == 0xFF) && (page1[2] == 0xFF) && (page1[3] == 0xFF))
                return false;

            return ((page1[2] & 1) != 0);
        }

        public bool IsManualModeEnabled
        {
            get
            {
                // Country code 16 makes GetConfigBytes write 100 as the postal byte instead of
                // encoding PostalCode.
                return this.Country == 16;
            }
        }

        public Device1281Data()
        {
            // Both switching times stay -5 until SetConfigBytes or a caller replaces them.
            TimeOn = TimeOff = -5;
        }

        public Device1281Data(byte[] config)
            : this()
        {
            // A config shorter than 32 bytes passes this check but makes SetConfigBytes throw
            // IndexOutOfRangeException.
            if (config == null)
                throw new ArgumentNullException("config");
            SetConfigBytes(config);
        }

        // Performs conversion of internal reprezentation to NFC chip
        public byte[] GetConfigBytes(NfcCommand command, string pin)
        {
            // The new array is all zero, so any byte not assigned below is sent as 0.
            byte[] rez = new byte[ConfigSize];

            // byte 0: command
            rez[0] = (byte)command;

            // byte 1: reserved, PIN flag, reserved, reserved, reserved, reserved, reserved, reserved
            rez[1] = (byte)ChronoRegFlags;

            // byte 2 and 3: PIN or FF FF
            rez[2] = rez[3] = 0;

            int pinHi, pinLo;
            // The PIN must have four characters, and each two-character half must parse as an
            // integer; otherwise bytes 2 and 3 stay 0. For "0512", byte 2 = 12, byte 3 = 5 and bit
            // 0 of byte 1 is set.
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
            // Only two year digits fit, so 2031 is sent as 31.
            rez[7] = (byte)(DateAndTime.Year % 100);
            rez[8] = (byte)DateAndTime.Month;
            rez[9] = (byte)DateAndTime.Day;

            // byte 10: country
            // byte 11: postal code -> number
            rez[10] = Country;
            if (IsManualModeEnabled)
            {
                // Manual mode ignores PostalCode entirely.
                rez[11] = 100;
            }
            else
            {
                int k;
                // A non-UK country with at least two characters takes the numeric route: for
                // "75001" the first two characters give 75. Everything else, including a non-UK
                // country whose PostalCode is null or one character long, falls through to the
                // table lookup.
                if ((Country != CountryUk) && (PostalCode != null) && (PostalCode.Length >= 2))
                {
                    // other countries
                    if (int.TryParse(PostalCode.Substring(0, 2), out k))
                    {
                        // If the first two characters do not parse, byte 11 stays 0.
                        rez[11] = (byte)k;
                    }
                }
                else
                {
                    // index in map array is the number stored in the device
                    k = Array.FindIndex(UkPostalCodeMapping, (string[] a) => { return (a[0] == PostalCode); });
                    // FindIndex returns -1 when no key equals PostalCode, and byte 11 then stays
                    // 0, which SetConfigBytes decodes as "AB". A one-letter non-UK code such as
                    // "B" does match here and is stored as 2.
                    if (k != -1)
                    {
                        rez[11] = (byte)k;
                    }
                }
            }

            // byte 12: time zone 15 min increment
            // byte 13: reserved
            // byte 14: reserved
            // byte 15: reserved
            rez[12] = (byte)TimeZone;
            // Bytes 13 to 15 are written as 0 explicitly, over the zeros the new array already
            // holds.
            rez[13] = 0;
            rez[14] = 0;
            rez[15] = 0;

            // byte 16: latitude L
            // byte 17: latitude H
            // byte 18: longitude L
            // byte 19: longitude H
            BitUtils.PutInt16(Lat, rez, 16);
            // Lat and Lng each take two bytes via BitUtils.PutInt16, matching the GetInt16 reads
            // at the same offsets in SetConfigBytes.
            BitUtils.PutInt16(Lng, rez, 18);

            // byte 20: twilight offset for dawn 15 min steps
            // byte 21: twilight offset for dusk 15 min steps
            // byte 22: reserved
            // byte 23: reserved
            rez[20] = (byte)OffsetDawn;
            // The sbyte-to-byte cast keeps the bit pattern, so -2 is written as 0xFE.
            rez[21] = (byte)OffsetDusk;
            // Bytes 22 and 23 are reserved and written as 0.
            rez[22] = 0;
            rez[23] = 0;

            // byte 24: light switch off time L
            // byte 25: light switch off time H
            BitUtils.PutInt16(TimeOff, rez, 24);

            // byte 26: light switch on time L
            // byte 27: light switch on time H
            BitUtils.PutInt16(TimeOn, rez, 26);

            // byte 28: vacation off month
            // byte 29: vacation off day
            // byte 30: vacation on month
            // byte 31: vacation on day
            rez[28] = HolidayMonthOff;
            // Holiday bytes are copied as they are, with no check that month and day form a real
            // date.
            rez[29] = HolidayDayOff;
            rez[30] = HolidayMonthOn;
            rez[31] = HolidayDayOn;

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

            // byte 10: country
            // byte 11: postal code -> number
            Country = config[10];
            // Unlike GetConfigBytes, this ignores manual mode: with Country 16, a stored 100 reads
            // back as the text "100". For the UK, byte 11 is used directly as a row index, so a
            // value beyond the table's last row throws IndexOutOfRangeException.
            if (Country != CountryUk)
            {
                // other countries
                PostalCode = config[11].ToString("D2");
            }
            else
            {
                // index in map array is the number stored in the device
                PostalCode = UkPostalCodeMapping[config[11]][0];
            }

            // byte 12: time zone 15 min increment
            TimeZone = (sbyte)config[12];

            // byte 16: latitude L
            // byte 17: latitude H
            // byte 18: longitude L
            // byte 19: longitude H
            Lat = BitUtils.GetInt16(config, 16);
            // GetInt16 reads the two bytes that PutInt16 wrote for Lng in GetConfigBytes.
            Lng = BitUtils.GetInt16(config, 18);

            // byte 20: twilight offset for dawn 15 min steps
            // byte 21: twilight offset for dusk 15 min steps
            OffsetDawn = (sbyte)config[20];
            // Casting back to sbyte restores negative offsets, so 0xFE becomes -2.
            OffsetDusk = (sbyte)config[21];

            // byte 24: light switch off time L
            // byte 25: light switch off time H
            TimeOff = BitUtils.GetInt16(config, 24);

            // byte 26: light switch on time L
            // byte 27: light switch on time H
            TimeOn = BitUtils.GetInt16(config, 26);

            // byte 28: vacation off month
            // byte 29: vacation off day
            // byte 30: vacation on month
            // byte 31: vacation on day
            HolidayMonthOff = config[28];
            // Holiday bytes are restored without any range check, mirroring how they were written.
            HolidayDayOff = config[29];
            HolidayMonthOn = config[30];
            HolidayDayOn = config[31];
        }
    }
}
