// Stands in for an EnOcean wireless switch (PTM 215B type) with two rockers: its commissioning label and the telegrams it sends when pressed.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Host.Ble
{
	/// <summary>
	/// Silent until pressed. Each press or release sends a telegram under 0x03DA: sequence counter
	/// (4 bytes, little-endian), switch status (bit 0 pressed, bits 1 to 4 the buttons A0, A1, B0,
	/// B1) and a 4-byte AES-CCM signature made with its factory key over the advert's header,
	/// counter and status (nonce: its address little-endian, the counter, three zero bytes). Its
	/// label (QR code) reads "30S", the address, "+Z", the key, in hex.
	/// </summary>
	class EnoceanButton : SimulatedDevice
	{
		protected const int ManufacturerId = 0x03da;

		readonly byte[] key = RandomNumberGenerator.GetBytes(16);
		uint sequence;
		byte status;

		public EnoceanButton(string address) : base(address)
		{
		}

		internal virtual string Label => "30S" + Address.Replace(":", "") + "+Z" + Convert.ToHexString(key);

		/// <summary>The key telegrams are signed with.</summary>
		protected virtual byte[] Key => key;

		protected internal override Advert Advert => sequence == 0 ? null : new Advert { ManufacturerId = ManufacturerId, ManufacturerData = Telegram() };

		/// <summary>Counter, status and signature, as the switch sends them.</summary>
		protected byte[] Telegram()
		{
			var signed = BitConverter.GetBytes(sequence).Append(status).ToArray();
			var nonce = Convert.FromHexString(Address.Replace(":", "")).Reverse().Concat(BitConverter.GetBytes(sequence)).Concat(new byte[3]).ToArray();
			var signature = new byte[4];
			using (var ccm = new AesCcm(Key))
				ccm.Encrypt(nonce, Array.Empty<byte>(), Array.Empty<byte>(), signature, new byte[] { (byte)(signed.Length + 7), 0xff, 0xda, 0x03 }.Concat(signed).ToArray());
			return signed.Concat(signature).ToArray();
		}

		protected override void Press(int button, bool pressed)
		{
			sequence++;
			status = (byte)((pressed ? 0x01 : 0) | 1 << button);
			Changed();
		}
	}
}
