/*
 * Builds the advertising payload for a 15xx button event or a raw value, advancing the key counter
 * first like the base encoders.
 */
using System;
using System.Threading.Tasks;
using LantaTix.Common;

namespace LantaTix.Configurations {
    public class Device15xxEncoder : BleDeviceEncoder {

        public async Task<byte[]> EncodeButton(int buttonIndex, bool isPressed) {
            using (FinderDatabase db = LanviVex.GetDatabase()) {
                await db.UpdateKeyCounter(Key);
            }

            byte[] iv = CreateIV();
            // Index 2 pressed gives 0b101, and a negative index gives 0.
            byte v3 = buttonIndex >= 0 ? (byte) ((isPressed ? 1 : 0) | (1 << buttonIndex)) : (byte) 0;
            byte[] inputBuffer = CreateInputBufferForAdv(iv, v3);
            return EncodeInputBufferForAdv(iv, inputBuffer);
        }

        public async Task<byte[]> EncodeButton(int value) {
            using (FinderDatabase db = LanviVex.GetDatabase()) {
                await db.UpdateKeyCounter(Key);
            }

            byte[] iv = CreateIV();
            // Bit 7 is always set, so value 3 gives 0x83.
            byte v3 = (byte) (0b10000000 | value);
            byte[] inputBuffer = CreateInputBufferForAdv(iv, v3);
            return EncodeInputBufferForAdv(iv, inputBuffer);
        }
    }
}
