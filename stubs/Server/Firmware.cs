// Stands in for the cloud server's firmware store: the newest image per BLE module model, generated on request.
using System.Security.Cryptography;
using System.Text;

namespace LantaTix.Server
{
	// The app streams an image as it is, in 16-byte blocks, announcing its length and 32-bit byte sum; so an image
	// is whole 16-byte blocks: bytes 0-3 "LTFW", 4-11 the model tag in ASCII padded with zeros, 12 the version (the
	// byte a module advertises at offset 10), 13 zero, 14-15 the block count big-endian, then SHA-256 of
	// "model/version/offset" for each 32 bytes, so a model and version always give the same bytes.
	public static class Firmware
	{
		const int Size = 1024;

		// the levels the app's own checks look for: 0x10 on 13xx, 13 on 15xx and 5 on 1YP2 (forced upgrade)
		static readonly Dictionary<string, int> Newest = new Dictionary<string, int> {
			["1321"] = 16, ["1322"] = 16, ["1372"] = 16, ["13S2"] = 16, ["1571"] = 13, ["1521"] = 13, ["1521LED"] = 13, ["1YP2"] = 5,
		};

		public static bool TryNewest(string model, out int version)
		{
			version = 0;
			return model != null && Newest.TryGetValue(model, out version);
		}

		public static byte[] Image(string model, int version)
		{
			var image = new byte[Size];
			Encoding.ASCII.GetBytes("LTFW").CopyTo(image, 0);
			Encoding.ASCII.GetBytes(model).CopyTo(image, 4);
			image[12] = (byte)version;
			image[14] = (byte)(Size / 16 >> 8);
			image[15] = (byte)(Size / 16);
			for (int offset = 16; offset < Size; offset += 32)
				SHA256.HashData(Encoding.ASCII.GetBytes($"{model}/{version}/{offset}")).AsSpan(0, Math.Min(32, Size - offset)).CopyTo(image.AsSpan(offset));
			return image;
		}
	}
}
