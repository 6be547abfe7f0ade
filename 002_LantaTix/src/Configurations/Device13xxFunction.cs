/*
 * Holds the fixed table of functions a 13xx device can run, each pairing a numeric code with a
 * short tag and flags for whether it takes T1 and T2 parameters. ByCode finds a function from a
 * received code. ByPosition builds the ordered list offered for a device tag and channel, and
 * GetPosition maps a function back to its index in that list. Which functions appear on channel 2
 * follows from the code ranges in IsChannel1OnlyFunction.
 */
using LantaTix.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LantaTix.Configurations
{
	public class Device13xxFunction
	{
		public readonly int Code;
		public readonly string Tag;
		public readonly bool HasParameterT1;
		public readonly bool HasParameterT2;
	
		public Device13xxFunction(int code, bool hasT1, bool hasT2, string tag)
		{
			Code = code;
			HasParameterT1 = hasT1;
			HasParameterT2 = hasT2;
			Tag = tag; 
		}

		public bool IsChannel1Only
			=> IsChannel1OnlyFunction(this);

		public bool IsChannel1SingleButton
			=> IsChannel1SingleButtonFunction(this);

		/// <summary>
		/// Static fields initialize in textual order, so this table must stay above the fields
		/// built from it, or they would see null; codes must also stay unique, or ToDictionary
		/// throws.
		/// </summary>
		private static Device13xxFunction[] functions = new Device13xxFunction[]
		{
			new Device13xxFunction(0xab, false, false, "OFF"),
			new Device13xxFunction(0x02, false, false, "S02"),
			new Device13xxFunction(0x03, false, false, "S03"),
			new Device13xxFunction(0x04, false, false, "S04"),
			new Device13xxFunction(0x05, false, false, "S05"),
			new Device13xxFunction(0x06, false, false, "S06"),
			new Device13xxFunction(0x07, false, false, "S07"),
			new Device13xxFunction(0x08, false, false, "S08"),
			new Device13xxFunction(0xa1, false, false, "RM"),
			new Device13xxFunction(0xa2, false, false, "RI"),
			new Device13xxFunction(0xac, false, false, "RIa"),
			new Device13xxFunction(0xa3, true, true, "LE"),
			new Device13xxFunction(0xa4, true, false, "DE"),
			new Device13xxFunction(0xa5, true, false, "BE"),
			new Device13xxFunction(0xa6, true, false, "ME"),
			new Device13xxFunction(0xa7, true, false, "BP"),
			new Device13xxFunction(0xa8, true, false, "MP"),
			new Device13xxFunction(0xa9, true, false, "IT"),
			new Device13xxFunction(0xa0, true, false, "IP"),
			new Device13xxFunction(0xaa, true, false, "FZ"),
			new Device13xxFunction(0xb1, true, false, "TP"),
			new Device13xxFunction(0xb2, true, true, "VB"),
			new Device13xxFunction(0xb3, true, true, "CP"),
		};

		private static readonly IEnumerable<Device13xxFunction> byPosition1 = functions;
		/// <summary>
		/// Channel 2 drops S02–S08, TP, VB and CP, the codes at or below 0x08 or at or above 0xb1.
		/// </summary>
		private static readonly IEnumerable<Device13xxFunction> byPosition2 = functions.Where(x => !x.IsChannel1Only);

		public static readonly IDictionary<int, Device13xxFunction> ByCode = functions.ToDictionary(x => x.Code);
		
		public static IList<Device13xxFunction> ByPosition(string tag, int channel)
		{
			var data = channel == 1 ? byPosition1 : byPosition2;

			switch (tag)
			{
			case "1372":
				return data.Where(x => x.Tag != "RIa").ToArray();

			case "1321":
				// The 1321 list drops channel-1-only functions and OFF, even on channel 1.
				return data.Where(x => !x.IsChannel1Only && x.Tag != "OFF").ToArray();

			case "1322":
				return data.Where(x => x.Tag != "TP").ToArray();

			case "13S2":
				// On channel 2 this list is empty, since TP is channel-1 only.
				return data.Where(x => x.Tag == "TP").ToArray();
			}

			throw new NotSupportedException("unknown tag: " + tag);
		}

		public static int GetPosition(Device13xxFunction function, string tag, int channel)
		{
			// IndexOf matches by reference, as Equals is not overridden; a function missing from
			// the list yields position 0, the same as the first entry.
			var p = ByPosition(tag, channel).IndexOf(function);

			if (p < 0)
				return 0;

			return p;
		}

		public static bool IsChannel1OnlyFunction(Device13xxFunction function)
			=> function.Code <= 0x08 || function.Code >= 0xb1;

		public static bool IsChannel1SingleButtonFunction(Device13xxFunction function)
			=> function.Code == 0xb2 || function.Code == 0xb3;
	}
}
