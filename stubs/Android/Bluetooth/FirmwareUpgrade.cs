// Stands in for the firmware upgrade the modules and the 1YP2 button take over their service: the image streamed to e5 and the state on e6.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Host.Ble
{
	/// <summary>
	/// e5 takes the header (0x01, 0, 0, length in 3 bytes, counter, tag, 32-bit byte sum) and then
	/// blocks (0x02, number from 2, 16 bytes, 8-bit sum); e6 reads type 1 with 0xFE once the header
	/// is taken, then type 2 with 0xFF when the image is whole, its sum matches and it is an image
	/// for this model (its version then becomes the firmware), else 0x01 (transfer) or 0x02
	/// (another model's image).
	/// </summary>
	sealed class FirmwareUpgrade
	{
		readonly string model;
		List<byte> image;
		int imageLength, nextBlock;
		uint imageSum;

		public FirmwareUpgrade(string model, Characteristic write, Characteristic state)
		{
			this.model = model;
			Write = write;
			State = state;
		}

		public Characteristic Write { get; }

		public Characteristic State { get; }

		/// <summary>Takes a write to e5; gives the version of an image once it is flashed.</summary>
		public int? Stream(byte[] value)
		{
			if (value.Length >= 18 && value[0] == 0x01)
			{
				imageLength = value[3] << 16 | value[4] << 8 | value[5];
				imageSum = (uint)(value[14] << 24 | value[15] << 16 | value[16] << 8 | value[17]);
				image = new List<byte>();
				nextBlock = 2;
				State.Value = new byte[] { 0x01, 0, 0, 0xFE };
			}
			else if (image != null && value.Length == 20 && value[0] == 0x02)
			{
				if ((value[1] << 8 | value[2]) != nextBlock++ || (byte)value[..19].Sum(b => b) != value[19])
				{
					Flashed(0x01);
					return null;
				}
				image.AddRange(value[3..19]);
				if (image.Count < imageLength)
					return null;
				var bytes = image.ToArray();
				if ((uint)bytes.Sum(b => (long)b) != imageSum)
					Flashed(0x01);
				else if (bytes.Length < 16 || Encoding.ASCII.GetString(bytes, 0, 12) != "LTFW" + model.PadRight(8, '\0'))
					Flashed(0x02);
				else
				{
					Flashed(0xFF);
					return bytes[12];
				}
			}
			return null;
		}

		void Flashed(byte status)
		{
			image = null;
			State.Value = new byte[] { 0x02, 0, 0, status };
		}
	}
}
