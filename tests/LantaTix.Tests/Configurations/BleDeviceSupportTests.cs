/*
 * Feeds hand-built manufacturer adverts to BleDeviceSupport's static readers and checks the model
 * tag, repeater flag, address, firmware, channel states and button states they report. The tag is
 * read from the advert first, and every other reader is then called with that tag. Adverts that
 * are too short or of an unknown kind give no tag, Unavailable status and firmware 0.
 */
using LantaTix.Common;
using LantaTix.Configurations;
using Xunit;

namespace LantaTix.Tests.Configurations
{
    public class BleDeviceSupportTests
    {
        [Fact]
        public void AModuleAdvertGivesItsModelAddressFirmwareAndStatesWhetherRepeatedOrNot()
        {
            // Eleven bytes: 0x41 in byte 0 reads as a repeating 1372, bytes 1 to 3 end the
            // address, bytes 6 and 7 give the channel and button states checked below, and byte 10
            // is the firmware.
            var repeated = new byte[] { 0x41, 0x12, 0x34, 0x56, 0, 0, 0x10, 0x01, 0, 0, 16 };

            Assert.Equal("1372", BleDeviceSupport.GetDeviceTag(LanviVex.FinderBluetoothManufacturerId, repeated, out var isRepeater));
            Assert.True(isRepeater);
            Assert.Equal("05:61:01:12:34:56", BleDeviceSupport.GetDeviceAddress("1372", repeated));
            Assert.Equal(16, BleDeviceSupport.GetDeviceFirmwareVersion("1372", repeated));
            Assert.Equal(new[] { DeviceStatus.Off, DeviceStatus.On, DeviceStatus.On, DeviceStatus.Off }, new[] {
                BleDeviceSupport.GetDeviceChannelStatus("1372", repeated, 1), BleDeviceSupport.GetDeviceChannelStatus("1372", repeated, 2),
                BleDeviceSupport.GetDeviceButtonStatus("1372", repeated, 1), BleDeviceSupport.GetDeviceButtonStatus("1372", repeated, 2) });

            // 0x07 in byte 0 reads as a 1521 dimmer that is not a repeater.
            var dimmer = new byte[] { 0x07, 0, 0, 9, 30, 30, 0, 0, 0, 0, 13 };
            Assert.Equal("1521", BleDeviceSupport.GetDeviceTag(LanviVex.FinderBluetoothManufacturerId, dimmer, out isRepeater));
            Assert.False(isRepeater);
            Assert.Equal(DeviceStatus.Off, BleDeviceSupport.GetDeviceChannelStatus("1521", dimmer, 1));
            // Raising byte 4 from 30 to 31, with byte 5 still 30, is enough to turn channel 1 On.
            dimmer[4] = 31;
            Assert.Equal(DeviceStatus.On, BleDeviceSupport.GetDeviceChannelStatus("1521", dimmer, 1));
        }

        [Fact]
        public void AShortOrUnknownAdvertIsNoModule()
        {
            // Ten bytes, one short of the adverts above, so nothing is read from it.
            var shortAdvert = new byte[] { 0x0b, 1, 2, 3, 0, 0, 1, 0, 0, 16 };

            Assert.Null(BleDeviceSupport.GetDeviceTag(LanviVex.FinderBluetoothManufacturerId, shortAdvert, out _));
            Assert.Equal(DeviceStatus.Unavailable, BleDeviceSupport.GetDeviceChannelStatus("1321", shortAdvert, 1));
            Assert.Equal(0, BleDeviceSupport.GetDeviceFirmwareVersion("1321", shortAdvert));
            // A full-length advert is still refused when byte 0 is 0x03.
            Assert.Null(BleDeviceSupport.GetDeviceTag(LanviVex.FinderBluetoothManufacturerId, new byte[] { 0x03, 1, 2, 3, 0, 0, 0, 0, 0, 0, 16 }, out _));
        }
    }
}
