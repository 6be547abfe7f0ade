using System;
using System.Collections.Generic;
using System.Linq;
using Android.Nfc;
using Android.Nfc.Tech;

namespace VelveRio.Nfc
{
    /// <summary>
    /// ISO 15693 requests sent over NfcV. Each call returns the tag's reply as it came: its first
    /// byte is the response flags, 0 on success, then the data.
    /// </summary>
    public static class NfcVCommands
    {
        private const byte FlagHighDataRate = 0x02;
        private const byte FlagProtocolExtension = 0x08;

        /// <summary>
        /// Tags with two-byte block numbers answer only with the protocol extension flag, and then
        /// give the memory size in two bytes; the device is marked so before the reply is decoded.
        /// </summary>
        public static byte[] SendGetSystemInfo(Tag tag, out NfcDataDevice device)
        {
            device = new NfcDataDevice { Tag = tag };

            var reply = Transceive(tag, new byte[] { FlagHighDataRate, 0x2B });
            if (reply.Length == 0 || reply[0] != 0)
            {
                device.IsBasedOnTwoBytesAddress = true;
                reply = Transceive(tag, new byte[] { FlagHighDataRate | FlagProtocolExtension, 0x2B });
            }

            return reply;
        }

        public static byte[] SendReadSingleBlock(Tag tag, byte[] address, NfcDataDevice device)
        {
            return Transceive(tag, Request(0x20, address, 0, device));
        }

        /// <summary>
        /// Tags without Read Multiple Blocks are read one block at a time, and the blocks are
        /// joined behind one flags byte as a multiple read returns them; a refused block ends the
        /// read with the tag's reply.
        /// </summary>
        public static byte[] SendReadMultipleBlocks(Tag tag, byte[] address, int count, NfcDataDevice device)
        {
            if (device.IsMultipleReadSupported)
                return Transceive(tag, Request(0x23, address, 0, device, (byte)(count - 1)));

            var reply = new List<byte> { 0 };
            for (var i = 0; i < count; i++)
            {
                var block = Transceive(tag, Request(0x20, address, i, device));
                if (block.Length == 0 || block[0] != 0)
                    return block;
                reply.AddRange(block.Skip(1));
            }

            return reply.ToArray();
        }

        /// <summary>
        /// Writes the data block by block from the last back to the first, so the first block,
        /// which holds the command, lands once the rest is in place. The last block is padded with
        /// zeros. Stops at the first block the tag refuses and returns its reply.
        /// </summary>
        public static byte[] SendWriteMultipleBlocksReverse(Tag tag, byte[] address, byte[] data, NfcDataDevice device)
        {
            byte[] reply = null;
            for (var i = (data.Length + 3) / 4 - 1; i >= 0; i--)
            {
                var block = new byte[4];
                Array.Copy(data, i * 4, block, 0, Math.Min(4, data.Length - i * 4));

                reply = Transceive(tag, Request(0x21, address, i, device, block));
                if (reply.Length == 0 || reply[0] != 0)
                    break;
            }

            return reply;
        }

        /// <summary>
        /// The address holds the block number high byte first; on air it goes low byte first, and
        /// the high byte only with two-byte addressing.
        /// </summary>
        private static byte[] Request(byte command, byte[] address, int offset, NfcDataDevice device, params byte[] parameters)
        {
            var block = (address[0] << 8 | address[1]) + offset;

            var request = new List<byte>();
            if (device.IsBasedOnTwoBytesAddress)
                request.AddRange(new[] { (byte)(FlagHighDataRate | FlagProtocolExtension), command, (byte)block, (byte)(block >> 8) });
            else
                request.AddRange(new[] { FlagHighDataRate, command, (byte)block });
            request.AddRange(parameters);

            return request.ToArray();
        }

        private static byte[] Transceive(Tag tag, byte[] request)
        {
            var nfcV = NfcV.Get(tag);
            try
            {
                nfcV.Connect();
                return nfcV.Transceive(request);
            }
            finally
            {
                nfcV.Close();
            }
        }
    }
}
