using System.Linq;
using System.Threading.Tasks;
using LantaTix.Common;
using LantaTix.Configurations;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Host;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    // The encoders keep counters in the database LanviVex holds, the one the app on the phone opened.
    [Collection("Phone")]
    public class ButtonAdvertTests
    {
        [Fact]
        public async Task AVirtualButtonPressIsCounterValueAndAnAesCcmTagOverTheAdvertHeaderWithNoDeviceAddress()
        {
            var button = await Platform.GetDatabase(Phone.Current).CreateVirtualButtonWithName("plant-adverts", "All off");
            var encoder = BleDeviceEncoder.CreateWithKey<Device13xxEncoder>(Key.FromVirtualButton(button));

            var first = await encoder.EncodeButton(-1, false);
            var second = await encoder.EncodeButton(2, true);

            Assert.Equal(Signed(button.Secret, 129, 0x00), first);
            Assert.Equal(Signed(button.Secret, 130, 0x05), second);
            Assert.Equal(130, (await Platform.GetDatabase(Phone.Current).LoadVirtualButton(button.Id)).Counter);
        }

        [Fact]
        public async Task ADimmerLevelIsSentWithItsHighBitSet()
        {
            var button = await Platform.GetDatabase(Phone.Current).CreateVirtualButtonWithName("plant-adverts", "Dim");

            var frame = await BleDeviceEncoder.CreateWithKey<Device15xxEncoder>(Key.FromVirtualButton(button)).EncodeButton(40);

            Assert.Equal(Signed(button.Secret, 129, 0x80 | 40), frame);
        }

        /// <summary>
        /// The nine bytes a module hears: counter (a virtual button's marked 0x02 in its top byte),
        /// value, then the tag of the header 0C FF 61 05, counter and value.
        /// </summary>
        private static byte[] Signed(byte[] secret, int counter, int value)
        {
            var signed = new byte[] { 0x0c, 0xff, 0x61, 0x05, (byte)counter, 0, 0, 2, (byte)value };
            var tag = new byte[4];
            var ccm = new CcmBlockCipher(new AesEngine());
            ccm.Init(true, new AeadParameters(new KeyParameter(secret), 32, new byte[] { 0x05, 0x61, 0, 0, 0, 0, (byte)counter, 0, 0, 2, 0, 0, 0 }));
            ccm.ProcessAadBytes(signed, 0, signed.Length);
            ccm.DoFinal(tag, 0);
            return signed.Skip(4).Concat(tag).ToArray();
        }
    }
}
