using System;
using System.Text;
using static System.Convert;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// Define the static class to handling Common API functions.
	/// </summary>
	public static class ApiSupport
	{
		/// <summary>
		/// Create the request object to handle LanviVex for server calls.
		/// </summary>
		/// <typeparam name="T">The type of API request object.</typeparam>
		/// <param name="platform">The finder platform information for OS, build, etc.</param>
		/// <returns>Returns the result type of API request object.</returns>
		public static T CreateRequest<T>(IFinderPlatform platform)
			where T : IApiRequest, new()
		{
			var result = new T();
			var clientApplication = platform.Name == "ANDROID"
				? "TOOLBOX/Android"
				: "TOOLBOX/iOS";
			result.ClientApplication = clientApplication;
			result.ClientBuild = platform.Build;
			return result;
		}

		/// <summary>
		/// Encrypts the UTF-8 bytes of data with AES in CBC mode, using a key derived from secret
		/// and salt, and returns both salt and ciphertext as Base64. All three arguments are
		/// required.
		/// </summary>
		public static EncodeResult EncodeData(string data, string secret, byte[] salt)
		{
			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}
			if (secret == null)
			{
				throw new ArgumentNullException(nameof(secret));
			}
			if (salt == null)
			{
				throw new ArgumentNullException(nameof(salt));
			}

			var dataBytes = Encoding.UTF8.GetBytes(data);
			var parameters = GenerateParameters(secret, salt);
			var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()));
			cipher.Init(true, parameters);
			// With the padding applied, a whole extra block is added when the input fills its last
			// block: 5 bytes gives 16 and 16 bytes gives 32.
			var buffer = new byte[cipher.GetOutputSize(dataBytes.Length)];

			var len = cipher.ProcessBytes(dataBytes, buffer, 0);
			// DoFinal writes the padded last block after the len bytes already written. Only len +
			// len2 bytes are encoded, because GetOutputSize may overstate the length.
			var len2 = cipher.DoFinal(buffer, len);
			return new EncodeResult
			{
				Salt = ToBase64String(salt),
				Data = ToBase64String(buffer, 0, len + len2)
			};
		}

		private static ICipherParameters GenerateParameters(string secret, byte[] salt)
		{
			var keyBytes = PbeParametersGenerator.Pkcs5PasswordToBytes(secret.ToCharArray());
			var generator = new Pkcs5S1ParametersGenerator(new Sha1Digest());
			// The third argument is the iteration count.
			generator.Init(keyBytes, salt, 20);
			// 128 bits gives a 16-byte AES key, which fits within the 20-byte SHA-1 digest.
			return generator.GenerateDerivedParameters(128);
		}

		public struct EncodeResult
		{
			public string Salt;
			public string Data;
		}
	}
}
