using System;
using System.Linq;

namespace VelveRio.Nfc
{
    // This class can be used with any application that uses ST25DV / LRI / LRIS / M24LR devices with ISO15693 
    //   with 64, 256, 512 or 1024 bytes of memory.
    // It has code suitable for porting to ANSI C or any other language.

    public class NfcDataDevice
    {
        public Android.Nfc.Tag Tag { get; set; }

        public string Uid { get; set; }

        public String Technology { get; set; }

        public String Manufacturer { get; set; }

        public String ProductName { get; set; }

        public String Dsfid { get; set; }

        public String Afi { get; set; }

        public String MemorySize { get; set; }

        public String BlockSize { get; set; }

        public String IcReference { get; set; }

        public bool IsBasedOnTwoBytesAddress { get; set; }

        public bool IsMultipleReadSupported { get; set; }

        public bool MemoryExceed2048bytesSize { get; set; }

        /// <summary>
        /// Decodes an ISO 15693 Get System Info response. Needs at least 12 bytes with flags byte 0
        /// equal to zero, and returns false otherwise or when the memory fields are missing.
        /// </summary>
        public static bool DecodeSystemInfoInto(NfcDataDevice device, byte[] info)
        {
            if (info != null && info.Length >= 12 && info[0] == 0)
            {
                /*
                 *  As documented in http://www.nxp.com/documents/user_manual/M24LRXXE.pdf
                 *  
                 *  After the anticollision sequence, the host activates the M24LRxxE by addressing it specifically with the Select_ID 
                 *  command using the Unique ID. Then the host can access the memory.
                 *  The Unique ID is a 64-bit number that starts with a ‘D0’ and follows the ISO 15693 format, based on the ISO 7816-6 
                 *  standard. The MSB is a fixed value that can be meaningful only for NXP. Bits 8–15 indicate the Manufacturer ID 
                 *  using 02h for STMicroelectronics.
                 *  
                 *  Code and comment derived from http://stackoverflow.com/questions/17364570/reading-nfc-tag-in-android,
                 *  imported 2014-04-25.
                 */
                // I.Setup variables
                var uid = new byte[8];

                // II.Copy the array in reverse order - this allows us to view it in the correct format.

                for (var i = 0; i < 8; i++)
                    uid[i] = info[9 - i];

                device.Uid = string.Join("", uid.Select(x => x.ToString("X2")));

                // First byte is family identifier
                switch (uid[0])
                {
                    case 0xD0:
                        device.Technology = "ISO 14443";
                        break;
                    case 0xE0:
                        device.Technology = "ISO 15693";
                        break;
                    default:
                        device.Technology = "Unknown";
                        break;
                }

                // Second byte stands for manufacturer identifier.
                var b = uid[1];
                switch (b)
                {
                    case (byte)0x02:
                        device.Manufacturer = "STMicroelectronics";
                        break;
                    case (byte)0x04:
                        device.Manufacturer = "NXP";
                        break;
                    case (byte)0x07:
                        device.Manufacturer = "Texas Instrument";
                        break;
                    default:
                        device.Manufacturer = "Unknown";
                        break;
                }

                // Remaing ID illustrates device type - the exact number and range
                // is officially stated at http://www.nxp.com/documents/user_manual/M24LRXXE.pdf.
                // Start with quick check of generation in 17th and 18th bits (Bit 20-16, see above document):

                var id = uid[2];
                if (id >= 4 && id <= 7)
                {
                    // LRI 512
                    device.ProductName = "LRI512";
                    device.IsMultipleReadSupported = false;
                    device.MemoryExceed2048bytesSize = false;
                }
                else if (id >= 20 && id <= 23)
                {
                    // LRI 64
                    device.ProductName = "LRI64";
                    device.IsMultipleReadSupported = false;
                    device.MemoryExceed2048bytesSize = false;
                }
                else if (id >= 32 && id <= 35)
                {
                    // LRI 2K
                    device.ProductName = "LRI2K";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = false;
                }
                else if (id >= 40 && id <= 43)
                {
                    // LRIS2K
                    device.ProductName = "LRIS2K";
                    device.IsMultipleReadSupported = false;
                    device.MemoryExceed2048bytesSize = false;
                }
                else if (id >= 44 && id <= 47)
                {
                    // M24LR64
                    device.ProductName = "M24LR64";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                }
                else if (id >= 64 && id <= 67)
                {
                    // LRI 1K
                    device.ProductName = "LRI1K";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = false;
                }
                else if (id >= 68 && id <= 71)
                {
                    // LRIS64K
                    device.ProductName = "LRIS64K";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                }
                else if (id >= 72 && id <= 75)//Not really used by productRef values
                {
                    // M24LR01E
                    device.ProductName = "M24LR01E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = false;
                }
                else if (id >= 76 && id <= 79) //Not really used by productRef values
                {
                    // M24LR16E
                    device.ProductName = "M24LR16E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                    // IsBasedOnTwoBytesAddress is never set here for this range, so decoding fails
                    // unless the caller set it before the call.
                    if (!device.IsBasedOnTwoBytesAddress)
                    {
                        return false;
                    }
                }
                else if (id >= 80 && id <= 83) //Not really used by productRef values
                {
                    // M24LR02E
                    device.ProductName = "M24LR02E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = false;
                }
                else if (id >= 84 && id <= 87) //Not really used by productRef values
                {
                    // M24LR32E
                    device.ProductName = "M24LR32E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                    if (!device.IsBasedOnTwoBytesAddress)
                    {
                        return false;
                    }
                }
                else if (id >= 88 && id <= 91)
                {
                    // M24LR04E
                    device.ProductName = "M24LR04E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                }
                else if (id >= 92 && id <= 95)
                {
                    // M24LR64E
                    device.ProductName = "M24LR64E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                    if (!device.IsBasedOnTwoBytesAddress)
                    {
                        return false;
                    }
                }
                else if (id >= 96 && id <= 99)//Not really used by productRef values
                {
                    // M24LR08E
                    device.ProductName = "M24LR08E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                }
                else if (id >= 100 && id <= 103)//Not really used by productRef values
                {
                    // M24LR128E
                    device.ProductName = "M24LR128E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                    if (!device.IsBasedOnTwoBytesAddress)
                    {
                        return false;
                    }
                }
                else if (id >= 108 && id <= 111)//Not really used by productRef values
                {
                    // M24LR256E
                    device.ProductName = "M24LR256E";
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                    if (!device.IsBasedOnTwoBytesAddress)
                    {
                        return false;
                    }
                }
                else if (id >= 248 && id <= 251)
                {
                    device.ProductName = "Detected (?)";
                    // This range is the only one that switches to two-byte addressing, which moves
                    // the memory fields by one byte.
                    device.IsBasedOnTwoBytesAddress = true;
                    device.IsMultipleReadSupported = true;
                    device.MemoryExceed2048bytesSize = true;
                }
                else
                {
                    // unknown future product
                    device.ProductName = "Unknown";
                    // Unknown products are forced to one-byte addressing and single-block reads.
                    device.IsBasedOnTwoBytesAddress = false;
                    device.IsMultipleReadSupported = false;
                    device.MemoryExceed2048bytesSize = false;
                }


                // Bytes 10 and 11 are DSFID and AFI whatever the addressing mode.
                device.Dsfid = info[10].ToString("X2");
                device.Afi = info[11].ToString("X2");

                // With two-byte addressing the memory size takes two bytes, so 16 bytes are needed
                // instead of 15.
                if (info.Length < (device.IsBasedOnTwoBytesAddress ? 16 : 15))
                    return false;

                // The two-byte size is shown high byte first, e.g. info[12]=FF, info[13]=07 gives
                // "07 FF".
                device.MemorySize = device.IsBasedOnTwoBytesAddress ? info[13].ToString("X2") + " " + info[12].ToString("X2") : info[12].ToString("X2");
                device.BlockSize = device.IsBasedOnTwoBytesAddress ? info[14].ToString("X2") : info[13].ToString("X2");
                device.IcReference = device.IsBasedOnTwoBytesAddress ? info[15].ToString("X2") : info[14].ToString("X2");

                return true;
            }

            return false;
        }
    }
}
