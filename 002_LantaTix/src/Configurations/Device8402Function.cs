/*
 * Lists the functions and time scales of the 8402 device in fixed tables. Functions carry a code,
 * a tag and how many T parameters they take, and are reached by position through ById or by tag
 * through ByTag. The static helpers decide from a code or tag which functions need newer firmware.
 */
using LantaTix.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LantaTix.Configurations
{
	public class Device8402Function
	{
		public readonly int Code;
		public readonly string Tag;
		public readonly int ParameterTCount;

		public Device8402Function(int code, int tCount, string tag)
		{
			Code = code;
			ParameterTCount = tCount;
			Tag = tag;
		}
		
		/// <summary>
		/// Codes 12 and 26–30 are CE, AC, DC, GC, LC and PC, the same tags for which
		/// GetMinimumFirmwareVersion returns 1.
		/// </summary>
		public static bool HasMinimumFirmwareVersion(int code)
			=> code == 12 || (code >= 26 && code <= 30);

		/// <summary>
		/// Returns true only for CE, code 12.
		/// </summary>
		public static bool IsCompatibleWithPreviousFirmware(int code)
			=> code == 12;

		public static int GetMinimumFirmwareVersion(Device8402Function function)
			=> function.Tag == "CE" ||
			function.Tag == "AC" || function.Tag == "DC" || function.Tag == "GC" ||
			function.Tag == "LC" || function.Tag == "PC" ? 1 : 0;

		/// <summary>
		/// The firmware version is not used; code 1 maps to index 0 in ById, which holds only while
		/// codes run from 1 without gaps.
		/// </summary>
		public static int GetFunctionIndex(int code, int firmwareVersion)
			=> code - 1;

		private static Device8402Function[] functions = new Device8402Function[]
		{
			new Device8402Function(1, 0, "OFF"),
			new Device8402Function(2, 0, "ON"),
			new Device8402Function(3, 1, "AI"),
			new Device8402Function(4, 1, "DI"),
			new Device8402Function(5, 2, "GI"),
			new Device8402Function(6, 2, "LI"),
			new Device8402Function(7, 2, "PI"),
			new Device8402Function(8, 1, "SW"),
			new Device8402Function(9, 1, "SP"),
			new Device8402Function(10, 1, "AE"),
			new Device8402Function(11, 1, "BE"),
			new Device8402Function(12, 2, "CE"),
			new Device8402Function(13, 1, "DE"),
			new Device8402Function(14, 1, "EE"),
			new Device8402Function(15, 1, "FE"),
			new Device8402Function(16, 1, "EEa"),
			new Device8402Function(17, 1, "EEb"),
			new Device8402Function(18, 1, "WD"),
			new Device8402Function(19, 2, "GE"),
			new Device8402Function(20, 2, "LE"),
			new Device8402Function(21, 2, "PE"),
			new Device8402Function(22, 1, "IT"),
			new Device8402Function(23, 0, "SS"),
			new Device8402Function(24, 0, "PS"),
			new Device8402Function(25, 1, "SHp"),
			new Device8402Function(26, 1, "AC"),
			new Device8402Function(27, 1, "DC"),
			new Device8402Function(28, 2, "GC"),
			new Device8402Function(29, 2, "LC"),
			new Device8402Function(30, 2, "PC"),
		};

		public static readonly IList<Device8402Function> ById = functions;
		/// <summary>
		/// ToDictionary throws on duplicate tags, so each tag in the table must stay unique.
		/// </summary>
		public static readonly IDictionary<string, Device8402Function> ByTag = functions.ToDictionary(x => x.Tag);
	}

	public class Device8402TimeScale
	{
		public readonly int Code;
		public readonly string Tag;

		public Device8402TimeScale(int code, string tag)
		{
			Code = code;
			Tag = tag;
		}

		private static Device8402TimeScale[] timeScales = new Device8402TimeScale[]
		{
			new Device8402TimeScale(1, "SCALA 1"),
			new Device8402TimeScale(2, "SCALA 2"),
			new Device8402TimeScale(3, "SCALA 3"),
			new Device8402TimeScale(4, "SCALA 4"),
			new Device8402TimeScale(5, "SCALA 5"),
			new Device8402TimeScale(6, "SCALA 6"),
		};

		/// <summary>
		/// Scale codes 1–6 sit at indexes 0–5 of ById.
		/// </summary>
		public static readonly IList<Device8402TimeScale> ById = timeScales;
	}
}
