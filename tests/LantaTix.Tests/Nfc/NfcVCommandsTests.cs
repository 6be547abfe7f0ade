/*
 * Runs NfcVCommands against simulated NfcV chips of several models, through a Tag whose transceive
 * delegate records every request frame. Hold does the system-info exchange and decoding each test
 * needs first. It then clears the recorded frames, so frames[0] is the test's own first request.
 * The tests check how the chip type taken from that info shapes later requests: one- or two-byte
 * block addresses, the order blocks are written, and whether reads go one block at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.Nfc;
using Host;
using VelveRio.Nfc;
using Xunit;

namespace LantaTix.Tests.Nfc
{
    public class NfcVCommandsTests
    {
        [Theory]
        [InlineData("1281", false, "7F", "M24LR04E")]
        [InlineData("12A1", true, "07 FF", "M24LR64E")]
        [InlineData("8402", false, "3F", "LRIS2K")]
        public void SystemInfoGivesTheChipAndItsAddressing(string model, bool twoByteAddress, string memorySize, string product)
        {
            var (device, _) = Hold(new NfcVTag(model));

            // Block size 03 goes with the four-byte blocks seen in the frames below.
            Assert.Equal((twoByteAddress, memorySize, "03", product), (device.IsBasedOnTwoBytesAddress, device.MemorySize, device.BlockSize, device.ProductName));
        }

        [Theory]
        [InlineData("1281", new byte[] { 0x02, 0x21, 65 })]
        [InlineData("12A1", new byte[] { 0x0A, 0x21, 65, 0 })]
        public void WriteSendsTheLastBlockFirstAndReadsBack(string model, byte[] lastBlockRequest)
        {
            var (device, frames) = Hold(new NfcVTag(model));

            // Address 0 64 names block 64, and six bytes span blocks 64 and 65.
            var reply = NfcVCommands.SendWriteMultipleBlocksReverse(device.Tag, new byte[] { 0, 64 }, new byte[] { 1, 2, 3, 4, 5, 6 }, device);

            Assert.Equal(new byte[] { 0 }, reply);
            // Block 65 goes first, holding 5 and 6 padded with zeros. 0x21 is the ISO 15693
            // write-single-block command, and the two-byte-address chip adds the 0x08 flag bit and
            // a second address byte.
            Assert.Equal(lastBlockRequest.Concat(new byte[] { 5, 6, 0, 0 }), frames[0]);
            // The second request writes block 64.
            Assert.Equal(64, frames[1][2]);
            // A leading status 0, then the eight bytes of both blocks, including the padding zeros
            // that were written.
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 6, 0, 0 }, NfcVCommands.SendReadMultipleBlocks(device.Tag, new byte[] { 0, 64 }, 2, device));
        }

        [Fact]
        public void ChipWithoutMultipleReadsIsReadBlockByBlockUntilABlockIsRefused()
        {
            var (device, frames) = Hold(new NfcVTag("8402"));

            var info = NfcVCommands.SendReadMultipleBlocks(device.Tag, new byte[] { 0, 0 }, 8, device);

            // 0x20 is the single-block read, and eight of them go to blocks 0 to 7.
            Assert.Equal(new byte[] { 0x02, 0x20, 7 }, frames.Last());
            Assert.Equal(8, frames.Count(x => x[1] == 0x20));
            // The result is a status byte followed by the blocks, so offset 17 starts block 4.
            Assert.Equal("8402", Encoding.ASCII.GetString(info, 1 + 16, 4));
            // Memory size 3F means 64 blocks, 0 to 63, so block 64 is refused. The call returns
            // that refusal: error flag 0x01 and ISO 15693 code 0x10, block not available.
            Assert.Equal(new byte[] { 0x01, 0x10 }, NfcVCommands.SendReadMultipleBlocks(device.Tag, new byte[] { 0, 63 }, 2, device));
        }

        /// <summary>Holds the phone to the device and decodes its system info, keeping the requests sent after that.</summary>
        private static (NfcDataDevice, List<byte[]>) Hold(NfcVTag chip)
        {
            var frames = new List<byte[]>();
            Func<byte[], byte[]> transceive = frame =>
            {
                frames.Add(frame);
                return chip.Transceive(frame);
            };
            // Tag is built through its non-public constructor, which is handed the recording
            // delegate.
            var tag = (Tag)Activator.CreateInstance(typeof(Tag), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { transceive }, null);

            var info = NfcVCommands.SendGetSystemInfo(tag, out var device);
            Assert.True(NfcDataDevice.DecodeSystemInfoInto(device, info));
            frames.Clear();
            return (device, frames);
        }
    }
}
