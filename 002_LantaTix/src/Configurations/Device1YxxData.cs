/*
 * Holds the two button modes of a 1Yxx device, and reports zero name lengths and zero supported
 * buttons.
 */
using LantaTix.Common;
using Newtonsoft.Json;

namespace LantaTix.Configurations {
    public class Device1YxxData : BleDeviceData {

        public const int ModeStandard = 0;
        public const int ModeScenario = 1;
        
        public override int DeviceNameLength {
            get { return 0; }
        }

        public override int ChannelNameLength {
            get { return 0; }
        }

        public override int GetSupportedButtonsCount(int channel) {
            return 0;
        }

        public int Button1Mode { get; set; }

        public int Button2Mode { get; set; }
    }
}
