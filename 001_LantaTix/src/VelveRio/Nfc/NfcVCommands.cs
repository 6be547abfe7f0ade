using System;
using System.Linq;
using Android.Nfc;
using Android.Nfc.Tech;

namespace VelveRio.Nfc
{
    /// <summary>
    /// ISO 15693 requests over NfcV. Addresses are given as { high, low }; a reply starts with its
    /// status byte, 0 for success.
    /// </summary>
    public static class NfcVCommands
    {
        private const byte FlagHighDataRate = 0x02;
        private const byte FlagProtocolExtension = 0x08;

        /// <summary>
        /// Asks with the protocol extension first, as tags over 2048 bytes need it; a tag that
        /// refuses it is asked again without, and then takes one-byte block addresses.
        /// </summary>
        public static byte[] SendGetSystemInfo(Tag tag, out NfcDataDevice device)
        {
            device = new NfcDataDevice { Tag = tag, IsBasedOnTwoBytesAddress = true };
            var reply = Transceive(tag, new byte[] { FlagHighDataRate | FlagProtocolExtension, 0x2B });
            if (reply == null || reply.Length == 0 || reply[0] != 0)
            {
                device.IsBasedOnTwoBytesAddress = false;
                reply = Transceive(tag, new byte[] { FlagHighDataRate, 0x2B });
            }
            return reply;
        }

        public static byte[] SendReadSingleBlock(Tag tag, byte[] address, NfcDataDevice device)
        {
            return Transceive(tag, Request(0x20, address, device));
        }

        /// <summary>
        /// A tag without multiple reads is read one block at a time; the reply keeps a single
        /// status byte in front.
        /// </summary>
        public static byte[] SendReadMultipleBlocks(Tag tag, byte[] address, int count, NfcDataDevice device)
        {
            if (device.IsMultipleReadSupported)
                return Transceive(tag, Request(0x23, address, device).Concat(new[] { (byte)(count - 1) }).ToArray());

            var reply = new byte[] { 0 };
            for (int i = 0; i < count; i++)
            {
                var block = SendReadSingleBlock(tag, Offset(address, i), device);
                if (block == null || block.Length < 1 || block[0] != 0)
                    return block;
                reply = reply.Concat(block.Skip(1)).ToArray();
            }
            return reply;
        }

        /// <summary>
        /// Writes the data a block at a time from the last block back to the first, so the block
        /// holding the command byte arrives once the rest is in place. A short last block is padded
        /// with zeros.
        /// </summary>
        public static void SendWriteMultipleBlocksReverse(Tag tag, byte[] address, byte[] data, NfcDataDevice device)
        {
            for (int i = (data.Length + 3) / 4 - 1; i >= 0; i--)
            {
                var block = new byte[4];
                Array.Copy(data, i * 4, block, 0, Math.Min(4, data.Length - i * 4));
                var reply = Transceive(tag, Request(0x21, Offset(address, i), device).Concat(block).ToArray());
                if (reply == null || reply.Length < 1 || reply[0] != 0)
                    throw new Java.IO.IOException("write of block " + i + " failed");
            }
        }

        private static byte[] Offset(byte[] address, int blocks)
        {
            int value = (address[0] << 8 | address[1]) + blocks;
            return new[] { (byte)(value >> 8), (byte)value };
        }

        private static byte[] Request(byte command, byte[] address, NfcDataDevice device)
        {
            return device.IsBasedOnTwoBytesAddress
                ? new byte[] { FlagHighDataRate | FlagProtocolExtension, command, address[1], address[0] }
                : new byte[] { FlagHighDataRate, command, address[1] };
        }

        private static byte[] Transceive(Tag tag, byte[] request)
        {
            var nfcv = NfcV.Get(tag);
            try
            {
                nfcv.Connect();
                return nfcv.Transceive(request);
            }
            finally
            {
                nfcv.Close();
            }
        }
    }
}
