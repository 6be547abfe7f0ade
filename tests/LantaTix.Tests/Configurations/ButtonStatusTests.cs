/*
 * Pins down how BleDeviceSupport reads Finder 1YP2 button adverts, module button bits and EnOcean
 * switch telegrams. FinderButton builds a 16-byte advert around a single status byte, so each case
 * varies only that byte. The readers take the model tag as their first argument. They report
 * Unavailable, -1 or null when the advert is too short or of the wrong kind.
 */
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class ButtonStatusTests
    {
        /// <summary>A 1YP2 advert: counter, switch status, signature, type 09 at byte 11, address bytes, firmware 5.</summary>
        private static byte[] FinderButton(byte status) => new byte[] { 1, 0, 0, 0, status, 0xa1, 0xa2, 0xa3, 0xa4, 0, 0, 0x09, 0x12, 0x34, 0x56, 5 };

        /// <summary>
        /// Bit 0x01 is the press bit, 0x02 belongs to button 1 and 0x04 to button 2. So 0x03
        /// presses button 1, 0x05 presses button 2, and a lone bit reads Off.
        /// </summary>
        [Theory]
        [InlineData(0x03, DeviceStatus.On, DeviceStatus.Off)]
        [InlineData(0x05, DeviceStatus.Off, DeviceStatus.On)]
        [InlineData(0x02, DeviceStatus.Off, DeviceStatus.Off)]
        [InlineData(0x01, DeviceStatus.Off, DeviceStatus.Off)]
        public void AFinderButtonReadsPressedOnlyWhileThePressBitAndItsOwnBitAreSet(byte status, DeviceStatus button1, DeviceStatus button2)
        {
            Assert.Equal(button1, BleDeviceSupport.GetDeviceButtonStatus("1YP2", FinderButton(status), 1));
            Assert.Equal(button2, BleDeviceSupport.GetDeviceButtonStatus("1YP2", FinderButton(status), 2));
        }

        [Fact]
        public void APressedFinderButtonIsWhatTheChooserThePairingAndTheModeScreensWaitFor()
        {
            var pressed = BleDeviceSupport.GetDeviceButtonStatus("1YP2", FinderButton(0x05), 2);

            // These asserts hold only while On, Active, Double and AlarmButtonPressed share one
            // underlying value, since Assert.Equal compares enum values.
            Assert.Equal(DeviceStatus.Active, pressed);
            Assert.Equal(DeviceStatus.Double, pressed);
            Assert.Equal(DeviceStatus.AlarmButtonPressed, pressed);
        }

        [Fact]
        public void AModuleReportsItsWiredButtonsAndAShortAdvertNone()
        {
            // Bytes 6 and 7 are 0x01 and 0x10, swapped from the 1372 advert in
            // BleDeviceSupportTests, and the button readings swap with them.
            var module = new byte[] { 0x0b, 1, 2, 3, 0, 0, 0x01, 0x10, 0, 0, 7 };

            Assert.Equal(DeviceStatus.Off, BleDeviceSupport.GetDeviceButtonStatus("1321", module, 1));
            Assert.Equal(DeviceStatus.On, BleDeviceSupport.GetDeviceButtonStatus("1321", module, 2));
            // Ten bytes is too short for a 1YP2 advert.
            Assert.Equal(DeviceStatus.Unavailable, BleDeviceSupport.GetDeviceButtonStatus("1YP2", new byte[10], 1));
        }

        [Fact]
        public void UnderEnOceansIdOnlyAFinderButtonHasATagAddressAndFirmware()
        {
            var data = FinderButton(0x03);

            Assert.Equal("1YP2", BleDeviceSupport.GetDeviceTag(LanviVex.EnoceanBluetoothManufacturerId, data, out _));
            Assert.Equal("05:61:09:12:34:56", BleDeviceSupport.GetDeviceAddress("1YP2", data));
            Assert.Equal(5, BleDeviceSupport.GetDeviceFirmwareVersion("1YP2", data));
            // Bytes 9 to 12 now hold the address bytes reversed, and bytes 11 to 14 no longer read
            // 09 12 34 56, yet the address comes out the same.
            new byte[] { 0x56, 0x34, 0x12, 0x09 }.CopyTo(data, 9);
            Assert.Equal("05:61:09:12:34:56", BleDeviceSupport.GetDeviceAddress("1YP2", data));
            // Slicing to 15 bytes drops the firmware byte, which gives -1 here, unlike the 0 a
            // short module advert gives.
            Assert.Equal(-1, BleDeviceSupport.GetDeviceFirmwareVersion("1YP2", data[..15]));
            // A 15-byte telegram with byte 11 zero yields no tag.
            Assert.Null(BleDeviceSupport.GetDeviceTag(LanviVex.EnoceanBluetoothManufacturerId, new byte[] { 1, 0, 0, 0, 0x11, 1, 2, 3, 4, 0, 0, 0, 0, 0, 0 }, out _));
        }

        /// <summary>
        /// Status bit 0x01 is the press, and 0x02, 0x04, 0x08 and 0x10 are buttons 1 to 4, with the
        /// lowest set button named. So 0x11 gives button 4 pressed, 0x0c gives button 2 released,
        /// and 0x01 with no button bit gives (0, false).
        /// </summary>
        [Theory]
        [InlineData(0x03, 1, true)]
        [InlineData(0x11, 4, true)]
        [InlineData(0x04, 2, false)]
        [InlineData(0x0c, 2, false)]
        [InlineData(0x01, 0, false)]
        public void AnEnOceanTelegramNamesTheLowestButtonAndWhetherItIsPressed(byte status, int button, bool pressed)
        {
            Assert.Equal((button, pressed), BleDeviceSupport.GetEnoceanButtonValue(new byte[] { 9, 0, 0, 0, status, 1, 2, 3, 4 }));
        }
    }
}
