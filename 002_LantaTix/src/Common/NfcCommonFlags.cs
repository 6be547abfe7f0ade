using System;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The NFC Common Flags attribute list for Finder Device.
	/// </summary>
	[Flags]
	public enum NfcCommonFlags : byte
	{
		PinEnabled = 1 << 0,
		Holiday = 1 << 1,
		LegalTimeOff = 1 << 2,
		LegalTimeEurope = 1 << 3,
		LegalTimeBrazil = 1 << 4,
		LegalTimeAustralia = 1 << 5,
		ProgWeekly = 1 << 6,
		/// <summary>
		/// Mask of the three region bits. AND with it to read or clear the region. LegalTimeOff is
		/// not included.
		/// </summary>
		LegalTimeBits = LegalTimeEurope | LegalTimeBrazil | LegalTimeAustralia
	}
}
