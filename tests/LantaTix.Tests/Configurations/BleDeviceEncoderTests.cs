/*
 * Checks the bytes BleDeviceEncoder produces against frames built separately with BouncyCastle's
 * AES-CCM and a 4-byte tag. Each test encodes twice and compares only the second result, so the
 * counter has already passed its first step. The command test uses a key stored in the database
 * and reads the counter back from there. The firmware test uses a key made in memory only and
 * reads the counter from encoder.Key.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LantaTix.Common;
using LantaTix.Configurations;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    // LanviVex keeps one database per process, the one the app on the phone opened first.
    [Collection("Phone")]
    public class BleDeviceEncoderTests
    {
        [Fact]
        public async Task EncodeCommandAdvancesTheStoredCounterAndSignsTheCommandWithAesCcm()
        {
            var db = LanviVex.GetDatabase(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), "en");
            // A fresh Guid handle keeps this key's counter apart from keys that other tests store
            // in the shared database.
            var device = new Device { Tag = "1372", Handle = Guid.NewGuid().ToString(), Address = "C0:FF:EE:12:34:56" };
            var secret = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray();
            var encoder = BleDeviceEncoder.CreateWithKey(device, await db.CreateKey(device.Handle, Key.TypeMaster, secret, null));
            var payload = new byte[] { 0xa2, 0x05, 0x07 };

            // The result is thrown away; this call only advances the stored counter.
            await encoder.EncodeCommand(1, payload, 16);
            var command = await encoder.EncodeCommand(1, payload, 16);

            // Counter 0 -> 1 -> 129 (low byte kept at 128 or above) -> 130.
            var expected = new byte[16];
            // Byte 0 holds 1, the value passed as the first argument, and byte 1 the counter's low
            // byte. The payload starts at byte 5, and bytes 12 to 15 take the tag.
            expected[0] = 1;
            expected[1] = 130;
            payload.CopyTo(expected, 5);
            // The nonce is 05 61, then the last four bytes of the device address, then the
            // counter's low byte 130, then zeros, 13 bytes in all.
            var nonce = new byte[] { 0x05, 0x61, 0xEE, 0x12, 0x34, 0x56, 130, 0, 0, 0, 0, 0, 0 };
            var ccm = new CcmBlockCipher(new AesEngine());
            ccm.Init(true, new AeadParameters(new KeyParameter(secret), 32, nonce));
            // The associated data is all 16 bytes, with the tag area still zero. DoFinal with no
            // plaintext only writes the 4-byte (32-bit) tag, at offset 12.
            ccm.ProcessAadBytes(expected, 0, expected.Length);
            ccm.DoFinal(expected, 12);

            Assert.Equal(expected, command);
            // Reloading the key shows the counter was written to the database, not only kept on
            // the encoder.
            Assert.Equal(130, (await db.LoadKeyByDevice(device.Handle, Key.TypeMaster)).Counter);
        }

        [Fact]
        public async Task AFirmwareHeaderIsSignedWithAnUnstoredKeysOwnCounterAndLeavesRoomForTheImageSum()
        {
            var secret = Enumerable.Range(1, 16).Select(x => (byte)x).ToArray();
            var encoder = BleDeviceEncoder.CreateWithKey(new Device { Tag = "1521", Address = "05:61:07:00:00:02" }, new Key { Type = Key.TypeMaster, Secret = secret });
            var header = new byte[] { 1, 0, 0, 0, 0x03, 0xF0 };

            await encoder.EncodeFirmwareUpdate(header, 4);
            var command = await encoder.EncodeFirmwareUpdate(header, 4);
            // The test writes the image checksum big-endian into the 4 bytes the encoder left free
            // at offset 14, so the whole frame can be compared.
            BitUtils.PutUInt32Big(BitUtils.Checksum32(Enumerable.Repeat((byte)0xFF, 1000).ToArray()), command, 14);

            // Counter 0 -> 129 -> 130 in memory; the tag covers header and counter only.
            var expected = header.Concat(new byte[] { 130, 0, 0, 0 }).Concat(new byte[4]).Concat(new byte[] { 0x00, 0x03, 0xE4, 0x18 }).ToArray();
            var ccm = new CcmBlockCipher(new AesEngine());
            // This address already begins 05 61, so all six of its bytes appear unchanged in the
            // nonce.
            ccm.Init(true, new AeadParameters(new KeyParameter(secret), 32, new byte[] { 0x05, 0x61, 0x07, 0x00, 0x00, 0x02, 130, 0, 0, 0, 0, 0, 0 }));
            // Only the first 10 bytes, the header and the little-endian counter, are
            // authenticated. The tag lands at bytes 10 to 13, before the checksum bytes 00 03 E4
            // 18, which are 255000 = 1000 × 255.
            ccm.ProcessAadBytes(expected, 0, 10);
            ccm.DoFinal(expected, 10);
            Assert.Equal(expected, command);
            // With no stored key, the counter lives only on encoder.Key.
            Assert.Equal(130, encoder.Key.Counter);
        }
    }
}
