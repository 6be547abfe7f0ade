/*
 * Decrypts Base64 AES-CBC text using a key derived from a PIN and a Base64 salt by PKCS#5 scheme 1
 * over SHA-1, and returns the UTF-8 text or null.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;

namespace LantaTix.Tests
{
    // The recipient's app opens a handed-over plant with the PIN, reversing ApiSupport.EncodeData.
    static class HandoverRecipient
    {
        public static string Open(string data, string pin, string salt)
        {
            var generator = new Pkcs5S1ParametersGenerator(new Sha1Digest());
            // 20 iterations; the same count and salt must be used for the derived key to match.
            generator.Init(PbeParametersGenerator.Pkcs5PasswordToBytes(pin.ToCharArray()), Convert.FromBase64String(salt), 20);
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()));
            // Asking for 128 bits yields an AES-128 key only.
            cipher.Init(false, generator.GenerateDerivedParameters(128));
            try {
                return Encoding.UTF8.GetString(cipher.DoFinal(Convert.FromBase64String(data)));
            } catch (InvalidCipherTextException) {
                // A padding error, which a wrong PIN can cause, gives null; bad Base64 in the data
                // or salt still throws.
                return null;
            }
        }
    }
}
