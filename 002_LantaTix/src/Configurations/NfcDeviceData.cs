/*
 * Converts between .NET objects and the raw byte buffers of an NFC-programmed timer device: a
 * 32-byte header, a configuration record holding flags, PIN, clock, location and up to 50 timer
 * steps, and the 4-byte step records. GetConfiguration fills bytes 0–9 itself, lets the subclass
 * append everything from byte 10 onward and report the used length, then trims the buffer and
 * writes a CRC at offset 2. SetConfiguration reads byte 1 into the flags before the subclass
 * parses the rest. DeviceDataAstro sits on top of the parsed fields and derives coordinates,
 * time-zone offset, daylight saving, sunrise and sunset, and night lengths from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LantaTix.Common;

namespace LantaTix.Configurations {
	/// <summary>
	/// Decoded form of the fixed 32-byte header block; it is only read, never written back.
	/// </summary>
	public class NfcDeviceHeader {
		public string NickName { get; set; }
		public string ProductName { get; set; }
		public byte HardwareRevision { get; set; }
		public byte FirmwareRevision { get; set; }
		public byte LayoutRevision { get; set; }
		public byte Flags { get; set; }

		public short ChannelATime { get; set; }
		public short ChannelBTime { get; set; }

		/// <summary>
		/// Any length other than exactly 32 is rejected before any field is read.
		/// </summary>
		public static NfcDeviceHeader FromData(byte[] data) {
			if (data == null) {
				throw new ArgumentNullException("data");
			}
			if (data.Length != 32) {
				throw new ArgumentException("data");
			}

			// Layout: bytes 0–11 nickname, 12–13 and 14–15 the two channel values, 16–27 product
			// name, 28–31 hardware, firmware and layout revisions and the flags byte.
			var cfg = new NfcDeviceHeader() {
				NickName = GetString(data, 0, 12),
				ChannelATime = (short)BitUtils.GetInt16(data, 12),
				ChannelBTime = (short)BitUtils.GetInt16(data, 14),
				ProductName = GetString(data, 16, 12),
				HardwareRevision = data[28],
				FirmwareRevision = data[29],
				LayoutRevision = data[30],
				Flags = data[31]
			};

			return cfg;
		}

		/// <summary>
		/// The format indices put the nickname last, e.g. "[P v1.2/3 A=10 B=20 NAME=N]".
		/// </summary>
		public override string ToString() {
			return String.Format("[{1} v{2}.{3}/{4} A={5} B={6} NAME={0}]", NickName, ProductName, HardwareRevision, FirmwareRevision, LayoutRevision, ChannelATime, ChannelBTime);
		}

		/// <summary>
		/// Produces exactly length characters with no trimming, so a 12-byte field with a
		/// 5-character name ends in 7 spaces.
		/// </summary>
		private static string GetString(byte[] data, int offset, int length) {
			var chars = new byte[length];
			for (int i = 0; i < length; i++) {
				int c = data[offset + i];
				if (c == 0) {
					// SPACE
					chars[i] = 32;
				} else if (c < 32 || c > 126) {
					// ILLEGAL --> question mark
					chars[i] = 63;
				} else {
					chars[i] = (byte)c;
				}
			}
			// Every byte has been mapped into 32..126 at this point, so the UTF-8 decode yields
			// one character per byte.
			return new string(System.Text.Encoding.UTF8.GetChars(chars));
		}
	}

	/// <summary>
	/// Shared base for device configurations; the UK table maps a device byte to an area prefix,
	/// with one-letter areas padded to two characters ("B ") so they compare equal to
	/// PostalCodeValue's two-character key.
	/// </summary>
	public abstract class NfcDeviceData {
        #region static fields
        // http://de.wikipedia.org/wiki/British_postal_district
        public static readonly string[][] UkPostalCodeMapping = new string[][] {
			// http://www.worldpostalcodes.org/UnitedKingdom/
			/* 00 */ new[] { "AB", "Aberdeen" },
			/* 01 */ new[] { "AL", "St Albans" },
			/* 02 */ new[] { "B ", "Birmingham" },
			/* 03 */ new[] { "BA", "Bath" },
			/* 04 */ new[] { "BB", "Blackburn" },
			/* 05 */ new[] { "BD", "Bradford" },
			/* 06 */ new[] { "BH", "Bournemouth" },
			/* 07 */ new[] { "BL", "Bolton" },
			/* 08 */ new[] { "BN", "Brighton" },
			/* 09 */ new[] { "BR", "Bromley" },
			/* 10 */ new[] { "BS", "Bristol" },
			/* 11 */ new[] { "BT", "Northern Ireland" },
			/* 12 */ new[] { "CA", "Carlisle" },
			/* 13 */ new[] { "CB", "Cambridge" },
			/* 14 */ new[] { "CF", "Cardiff" },
			/* 15 */ new[] { "CH", "Chester" },
			/* 16 */ new[] { "CM", "Chelmsford" },
			/* 17 */ new[] { "CO", "Colchester" },
			/* 18 */ new[] { "CR", "Croydon" },
			/* 19 */ new[] { "CT", "Canterbury" },
			/* 20 */ new[] { "CV", "Coventry" },
			/* 21 */ new[] { "CW", "Crewe" },
			/* 22 */ new[] { "DA", "Dartford" },
			/* 23 */ new[] { "DD", "Dundee" },
			/* 24 */ new[] { "DE", "Derby" },
			/* 25 */ new[] { "DG", "Dumfries[1]" },
			/* 26 */ new[] { "DH", "Durham" },
			/* 27 */ new[] { "DL", "Darlington" },
			/* 28 */ new[] { "DN", "Doncaster" },
			/* 29 */ new[] { "DT", "Dorchester" },
			/* 30 */ new[] { "DY", "Dudley" },
			/* 31 */ new[] { "E ", "London E" },
			/* 32 */ new[] { "EC", "London EC" },
			/* 33 */ new[] { "EH", "Edinburgh" },
			/* 34 */ new[] { "EN", "Enfield" },
			/* 35 */ new[] { "EX", "Exeter" },
			/* 36 */ new[] { "FK", "Falkirk and Stirling" },
			/* 37 */ new[] { "FY", "Blackpool[1]" },
			/* 38 */ new[] { "G ", "Glasgow" },
			/* 39 */ new[] { "GL", "Gloucester" },
			/* 40 */ new[] { "GU", "Guildford" },
			/* 41 */ new[] { "HA", "Harrow" },
			/* 42 */ new[] { "HD", "Huddersfield" },
			/* 43 */ new[] { "HG", "Harrogate" },
			/* 44 */ new[] { "HP", "Hemel Hempstead" },
			/* 45 */ new[] { "HR", "Hereford" },
			/* 46 */ new[] { "HS", "Outer Hebrides[1]" },
			/* 47 */ new[] { "HU", "Hull" },
			/* 48 */ new[] { "HX", "Halifax" },
			/* 49 */ new[] { "IG", "Ilford[1]" },
			/* 50 */ new[] { "IP", "Ipswich" },
			/* 51 */ new[] { "IV", "Inverness" },
			/* 52 */ new[] { "KA", "Kilmarnock" },
			/* 53 */ new[] { "KT", "Kingston upon Thames" },
			/* 54 */ new[] { "KW", "Kirkwall" },
			/* 55 */ new[] { "KY", "Kirkcaldy" },
			/* 56 */ new[] { "L ", "Liverpool" },
			/* 57 */ new[] { "LA", "Lancaster" },
			/* 58 */ new[] { "LD", "Llandrindod Wells[1]" },
			/* 59 */ new[] { "LE", "Leicester" },
			/* 60 */ new[] { "LL", "Llandudno" },
			/* 61 */ new[] { "LN", "Lincoln" },
			/* 62 */ new[] { "LS", "Leeds" },
			/* 63 */ new[] { "LU", "Luton" },
			/* 64 */ new[] { "M ", "Manchester" },
			/* 65 */ new[] { "ME", "Rochester[1]" },
			/* 66 */ new[] { "MK", "Milton Keynes" },
			/* 67 */ new[] { "ML", "Motherwell" },
			/* 68 */ new[] { "N ", "London N" },
			/* 69 */ new[] { "NE", "Newcastle upon Tyne" },
			/* 70 */ new[] { "NG", "Nottingham" },
			/* 71 */ new[] { "NN", "Northampton" },
			/* 72 */ new[] { "NP", "Newport" },
			/* 73 */ new[] { "NR", "Norwich" },
			/* 74 */ new[] { "NW", "London NW" },
			/* 75 */ new[] { "OL", "Oldham" },
			/* 76 */ new[] { "OX", "Oxford" },
			/* 77 */ new[] { "PA", "Paisley" },
			/* 78 */ new[] { "PE", "Peterborough" },
			/* 79 */ new[] { "PH", "Perth" },
			/* 80 */ new[] { "PL", "Plymouth" },
			/* 81 */ new[] { "PO", "Portsmouth" },
			/* 82 */ new[] { "PR", "Preston" },
			/* 83 */ new[] { "RG", "Reading" },
			/* 84 */ new[] { "RH", "Redhill" },
			/* 85 */ new[] { "RM", "Romford" },
			/* 86 */ new[] { "S ", "Sheffield" },
			/* 87 */ new[] { "SA", "Swansea" },
			/* 88 */ new[] { "SE", "London SE" },
			/* 89 */ new[] { "SG", "Stevenage" },
			/* 90 */ new[] { "SK", "Stockport" },
			/* 91 */ new[] { "SL", "Slough" },
			/* 92 */ new[] { "SM", "Sutton[1]" },
			/* 93 */ new[] { "SN", "Swindon" },
			/* 94 */ new[] { "SO", "Southampton" },
			/* 95 */ new[] { "SP", "Salisbury[1]" },
			/* 96 */ new[] { "SR", "Sunderland" },
			/* 97 */ new[] { "SS", "Southend-on-Sea" },
			/* 98 */ new[] { "ST", "Stoke-on-Trent" },
			/* 99 */ new[] { "SW", "London SW" },
			/* 100 */ new[] { "SY", "Shrewsbury" },
			/* 101 */ new[] { "TA", "Taunton" },
			/* 102 */ new[] { "TD", "Galashiels[1]" },
			/* 103 */ new[] { "TF", "Telford" },
			/* 104 */ new[] { "TN", "Tonbridge[1]" },
			/* 105 */ new[] { "TQ", "Torquay" },
			/* 106 */ new[] { "TR", "Truro" },
			/* 107 */ new[] { "TS", "Cleveland[1]" },
			/* 108 */ new[] { "TW", "Twickenham" },
			/* 109 */ new[] { "UB", "Southall[1]" },
			/* 110 */ new[] { "W ", "London W" },
			/* 111 */ new[] { "WA", "Warrington" },
			/* 112 */ new[] { "WC", "London WC" },
			/* 113 */ new[] { "WD", "Watford" },
			/* 114 */ new[] { "WF", "Wakefield" },
			/* 115 */ new[] { "WN", "Wigan" },
			/* 116 */ new[] { "WR", "Worcester" },
			/* 117 */ new[] { "WS", "Walsall" },
			/* 118 */ new[] { "WV", "Wolverhampton" },
			/* 119 */ new[] { "YO", "York" },
			/* 120 */ new[] { "ZE", "Lerwick[1]" }
		};

		/// <summary>
		/// Country byte values the code tests for: CountryUk switches postal codes to the table
		/// index, and CountryManual turns on manual mode with stored coordinates and zone.
		/// </summary>
		public const int CountryUk = 6;
		public const int CountryManual = 16;

		/// <summary>
		/// The calendar-only payload is bytes 0–9: command, flags, two PIN/CRC bytes and six clock
		/// bytes.
		/// </summary>
		public static readonly int UpdateCalendarSize = 10;
		#endregion

		#region public properties
		public DateTime DateAndTime { get; set; }
		public NfcCommonFlags ChronoRegFlags { get; set; }
		public int? SyncOffset { get; set; }

		public int LegalTimeZoneIndex {
			get {
				// Checked in this order, so if several legal-time bits are set the earliest match
				// wins; with none set the index is 0, the same as "off".
				if ((this.ChronoRegFlags & NfcCommonFlags.LegalTimeOff) != 0) {
					return 0;
				} else if ((this.ChronoRegFlags & NfcCommonFlags.LegalTimeEurope) != 0) {
					return 1;
				} else if ((this.ChronoRegFlags & NfcCommonFlags.LegalTimeBrazil) != 0) {
					return 2;
				} else if ((this.ChronoRegFlags & NfcCommonFlags.LegalTimeAustralia) != 0) {
					return 3;
				} else {
					return 0;
				}
			}
			set {
				// 255 ^ 4 ^ 8 ^ 16 ^ 32 is 0xC3, so this keeps only the low-byte bits 1, 2, 64 and
				// 128 before exactly one legal-time flag is ORed in.
				var val = this.ChronoRegFlags & (NfcCommonFlags)(255 ^ 4 ^ 8 ^ 16 ^ 32);
				switch (value) {
				case 0:
					val |= NfcCommonFlags.LegalTimeOff;
					break;
				case 1:
					val |= NfcCommonFlags.LegalTimeEurope;
					break;
				case 2:
					val |= NfcCommonFlags.LegalTimeBrazil;
					break;
				case 3:
					val |= NfcCommonFlags.LegalTimeAustralia;
					break;
				default:
					// Throwing here happens before the assignment below, so an out-of-range value
					// leaves ChronoRegFlags unchanged.
					throw new IndexOutOfRangeException("value out of allowed range [0,3]");
				}
				this.ChronoRegFlags = val;
			}
		}
		#endregion

		#region public static methods
		/// <summary>
		/// Expects at least four bytes; a page of four 0xFF bytes is treated as an uninitialized
		/// device, otherwise bit 0 of byte 2 gives the answer.
		/// </summary>
		public static bool IsPinEnabled(byte[] page1) {
			if (page1[0] == 0xff && page1[1] == 0xff && page1[2] == 0xff && page1[3] == 0xff) {
				// not initialized
				return false;
			}
			return (page1[2] & 0x01) != 0;
		}
		#endregion

		#region public methods
        /// <summary>
        /// Builds the buffer sent for command: the 10-byte calendar payload for UpdateCalendar,
        /// otherwise the subclass buffer trimmed to the length the subclass reports.
        /// </summary>
        public byte[] GetConfiguration(NfcCommand command, string pin) {
			int size = NfcDeviceData.UpdateCalendarSize;

			var data = (command == NfcCommand.UpdateCalendar) ?
				new byte[NfcDeviceData.UpdateCalendarSize] :
				this.CreateConfigurationBuffer();

			// Byte 1 is written from the flags first so the PIN branch below can add bit 0 to it.
			data[0] = (byte)command;
			data[1] = (byte)this.ChronoRegFlags;
			// PIN
			data[2] = 0;
			data[3] = 0;
			int pp, ss;
			// The PIN must be four digits; it is split into two pairs and stored swapped, so
			// "1234" puts 34 in byte 2 and 12 in byte 3. Any other PIN leaves both bytes 0 and bit
			// 0 clear.
			if ((pin != null) && (pin.Length == 4) &&
				int.TryParse(pin.Substring(0, 2), out ss) && int.TryParse(pin.Substring(2, 2), out pp)) {
				data[1] |= 1;
				data[2] = (byte)pp;
				data[3] = (byte)ss;
			}
			data[4] = (byte)this.DateAndTime.Hour;
			data[5] = (byte)this.DateAndTime.Minute;
			data[6] = (byte)this.DateAndTime.Second;
			// Only the last two year digits are kept, e.g. 2031 becomes 31.
			data[7] = (byte)(this.DateAndTime.Year % 100);
			data[8] = (byte)this.DateAndTime.Month;
			data[9] = (byte)this.DateAndTime.Day;
			if (command == NfcCommand.UpdateCalendar) {
				size = NfcDeviceData.UpdateCalendarSize;
			} else {
				// The subclass fills bytes from 10 onward and sets size, so the resize drops the
				// unused tail of the allocated buffer.
				this.CopyConfigurationTo(data, out size);
				Array.Resize<byte>(ref data, size);
			}
			// The checksum covers the first size bytes as they stand at this point and is then
			// stored at offset 2.
			BitUtils.PutInt16(BitUtils.CRC16(data, size), data, 2);

			return data;
		}

		/// <summary>
		/// The array is used as is: byte 1 becomes the flags and the subclass reads its own fields;
		/// no length is checked here.
		/// </summary>
		public void SetConfiguration(byte[] config) {
			this.ChronoRegFlags = (NfcCommonFlags)config[1];

			this.CopyConfigurationFrom(config);
		}
		#endregion

		#region public abstract methods
		/// <summary>
		/// Subclass hooks: the created buffer must be large enough for CopyConfigurationTo, which
		/// writes from byte 10 and reports the total used length.
		/// </summary>
		public abstract byte[] CreateConfigurationBuffer();
		public abstract void CopyConfigurationTo(byte[] config, out int size);
		public abstract void CopyConfigurationFrom(byte[] config);
		#endregion
	}

    /// <summary>
    /// Derives location and time information from an IDeviceDataAstro; without a list of system
    /// time zones every zone-based answer falls back to UTC or "no daylight saving".
    /// </summary>
    public class DeviceDataAstro {
        private readonly IDeviceDataAstro data;
        /// <summary>
        /// Stays null when no time zones were passed in; the methods below test for that.
        /// </summary>
        private readonly System.TimeZoneInfo[] tzs;

        public DeviceDataAstro(IDeviceDataAstro data) : this(data, null) { }
        public DeviceDataAstro(IDeviceDataAstro data, System.Collections.Generic.IEnumerable<System.TimeZoneInfo> systemTimeZones) {
            this.data = data;
            if (systemTimeZones != null) {
                tzs = System.Linq.Enumerable.ToArray(systemTimeZones);
            }
        }

        /// <summary>
        /// Key used for the device's postal code byte: the first two characters, right-padded with
        /// a space. Outside the UK they are parsed as a number ("07" gives 7); in the UK they are
        /// looked up in the table ("SW1A" gives "SW", index 99). An empty, unparsable or unknown
        /// code gives 0.
        /// </summary>
        public int PostalCodeValue {
            get {
                if (!String.IsNullOrEmpty(data.PostalCode)) {
                    var pcs = data.PostalCode.PadRight(2, ' ').Substring(0, 2);
                    int pc;
                    if (data.Country != NfcDeviceData.CountryUk) {
                        if (Int32.TryParse(pcs, out pc)) {
                            return pc;
                        }
                    } else {
                        pc = Array.FindIndex(NfcDeviceData.UkPostalCodeMapping, x => x[0] == pcs);
                        if (pc != -1) {
                            return pc;
                        }
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Manual mode returns the stored coordinates unchanged; otherwise Geography derives them
        /// from the country and the postal code key.
        /// </summary>
        public void GetLatLng(out int lat, out int lng) {
            if (data.IsManualModeEnabled) {
                lat = data.Lat;
                lng = data.Lng;
            } else {
                Geography.GetLatLng(data.Country, PostalCodeValue, out lat, out lng);
            }
        }

        public TimeSpan GetCurrentTimeZoneOffset() {
            if (data.IsManualModeEnabled) {
                // The manual zone value counts in 6-minute units, so 10 gives +1:00 and -50 gives
                // -5:00.
                return new TimeSpan(0, data.TimeZone * 6, 0);
            } else if (tzs != null) {
                // Uses BaseUtcOffset, so the result is the standard offset without daylight
                // saving.
                return Geography.SelectTimeZoneInfo(data.Country, tzs).BaseUtcOffset;
            } else {
                return TimeZoneInfo.Utc.BaseUtcOffset;
            }
        }

        /// <summary>
        /// In manual mode the legal-time flag picks a reference zone by its StandardName; if the
        /// list is absent or has no match, the result is false.
        /// </summary>
        public bool IsDaylightSavingTime(DateTime dateTime) {
            if (data.IsManualModeEnabled) {
                if (data.IsLegalTimeZone(NfcCommonFlags.LegalTimeOff)) {
                    return false;
                } else {
                    TimeZoneInfo tz = null;
                    if (tzs != null) {
                        if (data.IsLegalTimeZone(NfcCommonFlags.LegalTimeEurope)) {
                            // These checks are independent, so if several flags are set the later
                            // match overwrites the earlier one.
                            tz = tzs.FirstOrDefault(x => x.StandardName == "CET");
                        }
                        if (data.IsLegalTimeZone(NfcCommonFlags.LegalTimeBrazil)) {
                            tz = tzs.FirstOrDefault(x => x.StandardName == "BRT");
                        }
                        if (data.IsLegalTimeZone(NfcCommonFlags.LegalTimeAustralia)) {
                            tz = tzs.FirstOrDefault(x => x.StandardName == "AEST");
                        }
                    }
                    return (tz != null && tz.IsDaylightSavingTime(dateTime));
                }
            } else {
                return (tzs != null && Geography.SelectTimeZoneInfo(data.Country, tzs).IsDaylightSavingTime(dateTime));
            }
        }

        public DateTime GetSunrise(DateTime now) {
            int lat, lng;
            GetLatLng(out lat, out lng);
            // Daylight saving is decided for the current clock time, not for the date asked about.
            var calc = new SunCalculator(lng, lat, IsDaylightSavingTime(DateTime.Now));
            return calc.CalculateSunRise(now);
        }

        public DateTime GetSunset(DateTime now) {
            int lat, lng;
            GetLatLng(out lat, out lng);
            var calc = new SunCalculator(lng, lat, IsDaylightSavingTime(DateTime.Now));
            return calc.CalculateSunSet(now);
        }

        /// <summary>
        /// Adds up, for each day from t1 until t2, the dark minutes between the shifted sunset and
        /// the next shifted sunrise, limited by the optional switch-off and switch-on times
        /// (minutes of day). The result is a sum of minutes; if t1 is not before t2 it is 0.
        /// </summary>
        public double GetDarkHours(DateTime t1, DateTime t2, TimeSpan? switchOff, TimeSpan? switchOn, int offsetDusk, int offsetDawn) {
            int lat, lng;
            GetLatLng(out lat, out lng);
            // -1 marks "no manual time", so midnight (0) still counts as a real setting.
            double offOff = switchOff.HasValue ? switchOff.Value.TotalMinutes : -1;
            double offOn = switchOn.HasValue ? switchOn.Value.TotalMinutes : -1;
            var calc = new SunCalculator(lng, lat, IsDaylightSavingTime(DateTime.Now));
            double result = 0;
            while (t1 < t2) {
                // off = sunset, no sun after that
                double off = calc.CalculateSunSet(t1).TimeOfDay.TotalMinutes + offsetDusk;
                // t1 advances here, so the sunrise is taken from the following day and the loop
                // ends once t1 reaches t2.
                t1 = t1.AddDays(1);
                // on = next sunrise
                double on = calc.CalculateSunRise(t1).TimeOfDay.TotalMinutes + offsetDawn;
                double dh;
                // Example with sunset 1200 and sunrise 360: no switch-off gives 1440-1200+360 =
                // 600; switch-off at 1380 gives 180; at 60 gives 1440-1200+60 = 300; a switch-off
                // between sunrise and sunset leaves the full 600.
                if (offOff >= 0) {
                    // manual switch off
                    if (offOff > off || offOff < on) {
                        // OFF @ nite
                        dh = off > offOff ? 1440 - off + offOff : offOff - off;
                    } else {
                        // OFF @ day
                        dh = 1440 - off + on;
                    }
                } else {
                    // night time
                    dh = 1440 - off + on;
                }
                // A switch-on before sunrise adds the gap up to sunrise, e.g. 300 against 360 adds
                // 60; a switch-on during daylight adds nothing.
                if (offOn >= 0) {
                    // manual switch on
                    if (offOn < on || offOn > off) {
                        // ON @ nite
                        dh += offOn < on ? on - offOn : 1440 - offOn + on;
                    }
                }
                result += dh;
            }
            return result;
        }
    }

    /// <summary>
    /// Configuration of one device model: NfcDeviceData plus the astro fields, laid out from byte
    /// 10 with the timer steps starting at byte 22.
    /// </summary>
    public class Device12AxData : NfcDeviceData, IDeviceDataAstro {
        public static readonly int InfoOffset = 0;
        public static readonly int ReadOffset = 32;
		public static readonly int WriteOffset = 256;
		public static readonly int InfoSize = 32;
		/// <summary>
		/// 222 is 22 header bytes plus MAX_STEPS × 4 step bytes, so the buffer has room for exactly
		/// 50 steps.
		/// </summary>
		public static readonly int ConfigSize = 222;

		private const int MAX_STEPS = 50;
		/// <summary>
		/// Kept grouped as astro, on/off, pulse after any Replace call.
		/// </summary>
		private readonly List<TimerStep> steps;

		#region constructors
		public Device12AxData() {
			this.steps = new List<TimerStep>(MAX_STEPS);
		}
		/// <summary>
		/// Parses the given bytes right away through SetConfiguration.
		/// </summary>
		public Device12AxData(byte[] config) : this() {
			if (config == null) {
				throw new ArgumentNullException("config");
			}
			this.SetConfiguration(config);
		}
		#endregion

		#region public accessors
		public byte Country { get; set; }
		public string PostalCode { get; set; }
		/// <summary>
		/// Signed value in 6-minute units, read from the device byte as sbyte.
		/// </summary>
		public int TimeZone { get; set; }
		public int Lat { get; set; }
		public int Lng { get; set; }
		public byte DayOff { get; set; }
		public byte MonthOff { get; set; }
		public byte DayOn { get; set; }
		public byte MonthOn { get; set; }
		/// <summary>
		/// True when any of the given flag bits is set in ChronoRegFlags.
		/// </summary>
		public bool IsLegalTimeZone(NfcCommonFlags legalTimeFlags) {
			return (this.ChronoRegFlags & legalTimeFlags) != 0;
		}
		public int GetTotalStepCount() {
			return this.steps.Count;
		}
		/// <summary>
		/// Each getter returns a new array filtered by type; changing it does not affect the stored
		/// list.
		/// </summary>
		public TimerStep[] GetOnOffSteps() {
			return this.steps.Where(x => x.Type == TimerStepType.On || x.Type == TimerStepType.Off).ToArray();
		}
		public TimerStep[] GetAstroSteps() {
			return this.steps.Where(x => x.Type == TimerStepType.AstroOn || x.Type == TimerStepType.AstroOff).ToArray();
		}
		public TimerStep[] GetPulseSteps() {
			return this.steps.Where(x => x.Type == TimerStepType.Pulse).ToArray();
		}
		/// <summary>
		/// The other two groups are read before ReplaceSteps clears the list, so they survive;
		/// steps whose type belongs to none of the three groups are dropped.
		/// </summary>
		public void ReplaceOnOffSteps(TimerStep[] newSteps) {
			this.ReplaceSteps(this.GetAstroSteps(), newSteps, this.GetPulseSteps());
		}
		public void ReplaceAstroSteps(TimerStep[] newSteps) {
			this.ReplaceSteps(newSteps, this.GetOnOffSteps(), this.GetPulseSteps());
		}
		public void ReplacePulseSteps(TimerStep[] newSteps) {
			this.ReplaceSteps(this.GetAstroSteps(), this.GetOnOffSteps(), newSteps);
		}
		/// <summary>
		/// The argument order sets the stored order, and the callers always pass astro, on/off,
		/// pulse. No step limit is enforced here.
		/// </summary>
		private void ReplaceSteps(TimerStep[] steps1, TimerStep[] steps2, TimerStep[] steps3) {
			this.steps.Clear();
			this.steps.AddRange(steps1);
			this.steps.AddRange(steps2);
			this.steps.AddRange(steps3);
		}
        /// <summary>
        /// True only for the manual country value; it switches location and zone to the stored
        /// fields.
        /// </summary>
        public bool IsManualModeEnabled {
            get { return Country == NfcDeviceData.CountryManual; }
        }
        public bool IsPowerOffEnabled {
			get { return this.DayOff != 0; }
		}
		#endregion

		#region NfcDeviceData overrides
		/// <summary>
		/// Sized for all 50 steps; GetConfiguration trims it to the length reported below.
		/// </summary>
		public override byte[] CreateConfigurationBuffer() {
			return new byte[Device12AxData.ConfigSize];
		}
		public override void CopyConfigurationTo(byte[] config, out int size) {
			config[10] = this.Country;
            if (IsManualModeEnabled) {
				// In manual mode byte 11 holds 100 in place of a postal code key.
				config[11] = 100;
			} else {
                // Gives the numeric postal code or the UK table index; 0 when the code cannot be
                // resolved.
                config[11] = (byte)new DeviceDataAstro(this).PostalCodeValue;
			}
			// Stored as a two's-complement byte, e.g. -10 becomes 0xF6, which the sbyte cast in
			// CopyConfigurationFrom turns back into -10.
			config[12] = (byte)this.TimeZone;
			BitUtils.PutInt16(this.Lat, config, 13);
			BitUtils.PutInt16(this.Lng, config, 15);
			config[17] = this.MonthOff;
			config[18] = this.DayOff;
			config[19] = this.MonthOn;
			config[20] = this.DayOn;
			config[21] = (byte)this.steps.Count;
			// Each step takes 4 bytes from offset 22; more than 50 steps would run past the
			// 222-byte buffer and make Array.Copy throw.
			for (int i = 0; i < this.steps.Count; i++) {
				var stepData = this.steps[i].GetData();
				Array.Copy(stepData, 0, config, 22 + i * 4, stepData.Length);
			}
			// E.g. 3 steps give 22 + 12 = 34 bytes.
			size = 22 + (this.steps.Count * 4);
		}
		/// <summary>
		/// Reverses CopyConfigurationTo; the step list is cleared first, so a failure part-way
		/// leaves only the steps read so far.
		/// </summary>
		public override void CopyConfigurationFrom(byte[] config) {
			this.steps.Clear();
			this.Country = config[10];
			if (this.Country != NfcDeviceData.CountryUk) {
				// Non-UK codes become two digits, e.g. 7 becomes "07"; the manual-mode marker 100
				// reads back as "100".
				this.PostalCode = config[11].ToString("D2");
			} else {
				// The byte is a table index; a value above 120 throws.
				this.PostalCode = NfcDeviceData.UkPostalCodeMapping[config[11]][0];
			}
			this.TimeZone = (sbyte)config[12];
			this.Lat = BitUtils.GetInt16(config, 13);
			this.Lng = BitUtils.GetInt16(config, 15);
			this.MonthOff = config[17];
			this.DayOff = config[18];
			this.MonthOn = config[19];
			this.DayOn = config[20];
			// The stored count is capped at MAX_STEPS, so a corrupt count cannot read past the 50
			// step slots.
			int n = Math.Min((int)config[21], Device12AxData.MAX_STEPS);
			for (int i = 0; i < n; i++) {
				this.steps.Add(TimerStep.FromData(config, 22 + (i * 4)));
			}
		}
		#endregion
	}

	/// <summary>
	/// One 4-byte timer record: byte 0 holds the type in its high nibble and bits 8–11 of the time
	/// in its low nibble, byte 1 holds bits 0–7 of the time, byte 2 holds the channel in bit 7 and
	/// the day mask in bits 0–6, and byte 3 holds the astro offset or pulse duration.
	/// </summary>
	public class TimerStep {
		private bool isValid;

		/// <summary>
		/// Needs four bytes from offset. Only the fields of the decoded type are set; an unknown
		/// type keeps just Type, Days and Channel.
		/// </summary>
		public static TimerStep FromData(byte[] data, int offset) {
			if (data == null) {
				throw new ArgumentNullException("data");
			}
			if (data.Length < offset + 4) {
				throw new ArgumentException("data");
			}

			var res = new TimerStep();

			res.IsFromDevice = true;
			res.Type = (TimerStepType)(((int)data[offset] & 0xf0) >> 4);
			res.Days = (TimerStepDays)((int)data[offset + 2] & 0x7f); // mask sign bit
			res.Channel = (TimerStepChannel)(((int)data[offset + 2] & 0x80) >> 7); // sign bit
			switch (res.Type) {
			case TimerStepType.On:
			case TimerStepType.Off:
				res.Minutes = ParseMinutes((byte)((int)data[offset] & 0x0f), data[offset + 1]);
				break;
			case TimerStepType.AstroOn:
			case TimerStepType.AstroOff:
				// -10 marks a step without a clock time; FormatTime shows it as an empty string.
				res.Minutes = -10;
				res.Offset = ParseByte(data[offset + 3]);
				break;
			case TimerStepType.Pulse:
				res.Minutes = ParseMinutes((byte)((int)data[offset] & 0x0f), data[offset + 1]);
				res.Duration = ParseByte(data[offset + 3]);
				break;
			}
			return res;
		}

		/// <summary>
		/// Always shows a sign: -5 gives "-05", 0 gives "+00", 5 gives "+05".
		/// </summary>
		public static string FormatOffset(int value) {
			if (value < 0) {
				return value.ToString("D2");
			} else {
				return "+" + value.ToString("D2");
			}
		}

		/// <summary>
		/// Minutes after midnight as clock time, e.g. 630 gives "10:30"; values of 1440 or more
		/// wrap to the next day's time.
		/// </summary>
		public static string FormatTime(int value) {
			if (value != -10) {
				var dt = DateTime.Today;
				dt = dt.AddMinutes(value);
				return dt.ToString("HH:mm");
			} else {
				return "";
			}
		}

		/// <summary>
		/// Values 0–59 are seconds; 60–120 are minutes counted from 1, so 60 gives "1 min" and 120
		/// gives "61 min"; anything else gives "".
		/// </summary>
		public static string FormatDuration(int value, string min = "min", string sec = "sec") {
			if (value >= 0 && value < 60) {
				return value.ToString() + " " + sec;
			} else if (value >= 60 && value <= 120) {
				return (value - 59).ToString() + " " + min;
			} else {
				return "";
			}
		}


		#region public accessors
		public TimerStepType Type { get; set; }
		public TimerStepChannel Channel { get; set; }
		public TimerStepDays Days { get; set; }
		public int Minutes { get; set; }
		public int Duration { get; set; }
		public int Offset { get; set; }
		public bool IsFromDevice { get; set; }
		/// <summary>
		/// Steps read from the device always report valid; the stored flag matters only for steps
		/// built in code.
		/// </summary>
		public bool IsValid {
			get {
				return this.IsFromDevice || this.isValid;
			}
			set {
				this.isValid = value;
			}
		}
		#endregion

		#region private static helpers
		/// <summary>
		/// Joins b1 with the low nibble of b0; bit 3 of that nibble acts as a sign, so when it is
		/// set the upper four bits are filled with ones to keep a negative 12-bit value negative
		/// when read as 16 bits.
		/// </summary>
		private static int ParseMinutes(byte b0, byte b1) {
			byte[] data = new byte[] {
				0, // filler
				(b0 & 0x08) != 0 ? (byte)(0xf0 | b0) : b0
			};
			data[0] = b1;
			return (int)BitUtils.GetInt16(data, 0);
		}

		/// <summary>
		/// Sign-extends b0: a byte with bit 7 set gets 0xFF as its partner byte, otherwise 0x00,
		/// before both are read as a 16-bit value.
		/// </summary>
		private static int ParseByte(byte b0) {
			byte[] data = new byte[] {
				0, // filler
				(b0 & 0x80) != 0 ? (byte)(0xff) : (byte)(0x00)
			};
			data[0] = b0;
			return (int)BitUtils.GetInt16(data, 0);
		}
		#endregion

		#region public helpers
		/// <summary>
		/// Days is a bit mask, so setting or clearing one day leaves the others as they are.
		/// </summary>
		public void SetDay(TimerStepDays day) {
			this.Days |= day;
		}
		public void ClearDay(TimerStepDays day) {
			this.Days = (TimerStepDays)((int)this.Days & ~(int)day);
		}
		/// <summary>
		/// The seven elements are taken in Monday-to-Sunday order, and the result keeps that order.
		/// </summary>
		public T[] SelectByDay<T>(T[] elements) {
			if (elements == null) {
				throw new ArgumentNullException("elements");
			}
            if (elements.Length != 7) {
                throw new ArgumentException("elements array should have a Length of 7");
            }

			var result = new List<T>();
			if ((this.Days & TimerStepDays.Monday) != 0) {
				result.Add(elements[0]);
			}
			if ((this.Days & TimerStepDays.Tuesday) != 0) {
				result.Add(elements[1]);
			}
			if ((this.Days & TimerStepDays.Wednesday) != 0) {
				result.Add(elements[2]);
			}
			if ((this.Days & TimerStepDays.Thursday) != 0) {
				result.Add(elements[3]);
			}
			if ((this.Days & TimerStepDays.Friday) != 0) {
				result.Add(elements[4]);
			}
			if ((this.Days & TimerStepDays.Saturday) != 0) {
				result.Add(elements[5]);
			}
			if ((this.Days & TimerStepDays.Sunday) != 0) {
				result.Add(elements[6]);
			}
			return result.ToArray();
		}
		#endregion

		#region GetData Serialization
		/// <summary>
		/// Encodes the step in the layout FromData reads; the day mask is expected to fit in 7
		/// bits, since bit 7 of byte 2 carries the channel.
		/// </summary>
		public byte[] GetData() {
			byte t0 = (byte)((int)this.Type << 4);
			byte td0 = 0;
			byte t1 = (byte)(((int)this.Channel << 7) | (int)this.Days);
			byte t2 = 0;
			switch (this.Type) {
			case TimerStepType.On:
			case TimerStepType.Off:
				// Only the low 12 bits of Minutes are kept: 630 (0x276) puts 0x2 in the low nibble
				// of byte 0 and 0x76 in byte 1.
				t0 |= (byte)((this.Minutes & 0x0f00) >> 8);
				td0 = (byte)((this.Minutes & 0xff) >> 0);
				break;
			case TimerStepType.AstroOn:
			case TimerStepType.AstroOff:
				// Astro steps carry fixed filler time bytes; only the offset in byte 3 varies,
				// e.g. -10 is stored as 0xF6.
				t0 |= 0x0f;
				td0 = 0xf5;
				t2 = (byte)this.Offset;
				break;
			case TimerStepType.Pulse:
				t0 |= (byte)((this.Minutes & 0x0f00) >> 8);
				td0 = (byte)((this.Minutes & 0xff) >> 0);
				t2 = (byte)this.Duration;
				break;
			}
			return new byte[] { t0, td0, t1, t2 };
		}
		#endregion
	}
}
