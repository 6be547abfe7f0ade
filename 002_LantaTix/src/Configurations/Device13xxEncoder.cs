/*
 * Advances the stored counter for Key, then builds an IV and an encoded advertising payload that
 * carries one button-state byte.
 */
using LantaTix.Common;
using System;
using System.Threading.Tasks;

namespace LantaTix.Configurations
{
	public class Device13xxEncoder : BleDeviceEncoder
	{
		public async Task<byte[]> EncodeButton(int buttonIndex, bool isPressed)
		{
			using (var db = LanviVex.GetDatabase())
			{
				await db.UpdateKeyCounter(Key);
			}

			var iv = CreateIV();

			// Button index 2 pressed gives 1|4 = 5, and a negative index sends 0.
			var a = (byte)(buttonIndex >= 0 ? ((isPressed ? 1 : 0)|(1 << buttonIndex)) : 0);

			var input = CreateInputBufferForAdv(iv, a, null);
			
			return EncodeInputBufferForAdv(iv, input);
		}
	}
}
