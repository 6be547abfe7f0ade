/*
 * Builds authenticated BLE messages for a device from its address and a shared AES key. The static
 * factories pick a concrete encoder from the device tag and attach a key: a freshly generated
 * master key, the master key the database returns for the device, or a key the caller supplies.
 * Init then fixes the device, the key and a six-byte address prefix for the nonce. Each Encode
 * method first advances the key counter, builds a 13-byte CCM nonce from the prefix and counter,
 * and computes a 4-byte CCM tag. The message is passed only as associated data, so its bytes stay
 * unencrypted and the tag is placed alongside them.
 */
using System;
using System.Threading.Tasks;
using LantaTix.Common;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace LantaTix.Configurations {

    /// <summary>
    /// Common encoder for BLE devices that only needs MAC address and key to encode instructions.
    /// The provided Device and Key objects should not change.
    /// </summary>
    public abstract class BleDeviceEncoder {
        /// <summary>
        /// Six bytes: two fixed leading bytes followed by bytes 2 to 5 of the device address. Init
        /// sets it, and CreateIV copies it into the start of every nonce.
        /// </summary>
        private byte[] hwaddr;
        
        /// <summary>
        /// Uses the same tag dispatch as CreateWithMasterKey and CreateWithKey, and every 13xx tag
        /// shares Device13xxEncoder.
        /// </summary>
        public static BleDeviceEncoder CreateWithNewMasterKey(Device device) {
            switch (device.Tag) {
            case "1372":
            case "1321":
            case "1322":
            case "13S2":
                return CreateWithNewMasterKey<Device13xxEncoder>(device); 
            case "1571":
            case "1521":
            case "1521LED":
                return CreateWithNewMasterKey<Device15xxEncoder>(device);
            case "1YP2":
                return CreateWithNewMasterKey<Device1YxxEncoder>(device);
            default:
                throw new NotSupportedException("Device " + device.Tag + " doesn't support common BLE encoder");
            } 
        }
        
        /// <summary>
        /// The new key holds 16 random bytes from BouncyCastle SecureRandom, a fresh GUID handle
        /// and a counter of zero. This method itself writes nothing to the database.
        /// </summary>
        public static TEncoder CreateWithNewMasterKey<TEncoder>(Device device) where TEncoder: BleDeviceEncoder, new() {
            if (device == null) throw new ArgumentNullException(nameof(device));
            
            byte[] secret = new byte[16];
            new SecureRandom().NextBytes(secret);
            
            Key key = new Key {
                Type = Key.TypeMaster,
                Handle = Guid.NewGuid().ToString(),
                DeviceHandle = device.Handle,
                Counter = 0,
                Secret = secret,
                LastSave = DateTime.UtcNow
            };

            // Init returns this, so the cast back to TEncoder always succeeds.
            return (TEncoder) new TEncoder().Init(device, key);
        }
        
        public static async Task<BleDeviceEncoder> CreateWithMasterKey(Device device) {
            switch (device.Tag) {
            case "1372":
            case "1321":
            case "1322":
            case "13S2":
                return await CreateWithMasterKey<Device13xxEncoder>(device);
            case "1571":
            case "1521":
            case "1521LED":
                return await CreateWithMasterKey<Device15xxEncoder>(device);
            case "1YP2":
                return await CreateWithMasterKey<Device1YxxEncoder>(device);
            default:
                throw new NotSupportedException("Device " + device.Tag + " doesn't support common BLE encoder");
            }
        }
        
        public static async Task<TEncoder> CreateWithMasterKey<TEncoder>(Device device) where TEncoder: BleDeviceEncoder, new() {
            if (device == null) throw new ArgumentNullException(nameof(device));

            // The database is disposed when the method returns, while the loaded key stays
            // attached to the encoder.
            using (FinderDatabase db = LanviVex.GetDatabase()) {
                Key key = await db.LoadOrCreateKeyByDevice(device.Handle, Key.TypeMaster, null, null);
                return (TEncoder) new TEncoder().Init(device, key);
            }
        }

        public static BleDeviceEncoder CreateWithKey(Device device, Key key) {
            if (key == null) throw new ArgumentNullException(nameof(key));
            
            switch (device.Tag) {
            case "1372":
            case "1321":
            case "1322":
            case "13S2":
                return new Device13xxEncoder().Init(device, key);
            case "1571":
            case "1521":
            case "1521LED":
                return new Device15xxEncoder().Init(device, key);
            case "1YP2":
                return new Device1YxxEncoder().Init(device, key);
            default:
                throw new NotSupportedException("Device " + device.Tag + " doesn't support common BLE encoder");
            }
        }
        
        /// <summary>
        /// No device is attached, so Init builds the address prefix with zeros in place of address
        /// bytes.
        /// </summary>
        public static TEncoder CreateWithKey<TEncoder>(Key key) where TEncoder: BleDeviceEncoder, new() {
            if (key == null) throw new ArgumentNullException(nameof(key));
            
            return (TEncoder) new TEncoder().Init(null, key);
        }
        
        protected BleDeviceEncoder() {}
        
        /// <summary>
        /// AddressBytes, when present, must hold at least six bytes, because indexes 2 to 5 are
        /// read.
        /// </summary>
        protected BleDeviceEncoder Init(Device device, Key key) {
            Device = device;
            Key = key;
            byte[] addressBytes = device?.AddressBytes;
            if (addressBytes != null) {
                hwaddr = new byte[] {0x05, 0x61, addressBytes[2], addressBytes[3], addressBytes[4], addressBytes[5]};
            } else {
                hwaddr = new byte[] {0x05, 0x61, 0x00, 0x00, 0x00, 0x00};
            }

            return this;
        }

        public Device Device { get; private set; }
        
        public Key Key { get; private set; }
        
        /// <summary>
        /// Nonce layout: bytes 0 to 5 are the address prefix, bytes from 6 onward come from
        /// BitUtils.PutInt32 with the current Key.Counter, and nothing here writes bytes 10 to 12,
        /// which stay zero. The Encode methods call this only after their counter step.
        /// </summary>
        protected byte[] CreateIV() {
            byte[] iv = new byte[13];
            Array.Copy(hwaddr, iv, 6);
            BitUtils.PutInt32(Key.Counter, iv, 6);

            return iv;
        }
        
        /// <summary>
        /// Wraps the value around its full payload.
        /// </summary>
        /// <param name="iv">IV is required to build bluetooth input buffer</param>
        /// <param name="value">One-byte value to encode in the payload</param>
        /// <param name="data">Optional additional data to add after value in the payload buffer (will give an input buffer larger than 9 bytes)</param>
        /// <returns>Input buffer that can produce the same encoding as its native counterpart</returns>
        protected static byte[] CreateInputBufferForAdv(byte[] iv, byte value, byte[] data = null) {
            // Nine fixed bytes plus any extra data: four header bytes, four counter bytes taken
            // from the nonce, and the value at index 8.
            byte[] inputBuffer = new byte[9 + (data != null ? data.Length : 0)];
            inputBuffer[0] = 0x0c;
            inputBuffer[1] = 0xff;
            inputBuffer[2] = 0x61;
            inputBuffer[3] = 0x05;

            // With a null iv, the counter bytes stay zero.
            if (iv != null) {
                inputBuffer[4] = iv[6];
                inputBuffer[5] = iv[7];
                inputBuffer[6] = iv[8];
                inputBuffer[7] = iv[9];
            }

            inputBuffer[8] = value;
            
            if (data != null) {
                Array.Copy(data, 0, inputBuffer, 9, data.Length);
            }
            
            return inputBuffer;
        }

        protected byte[] EncodeInputBufferForAdv(byte[] iv, byte[] inputBuffer) {
            // CCM here authenticates the whole input buffer as associated data with no plaintext,
            // so DoFinal emits only the 4-byte tag (MAC size of 32 bits).
            byte[] code = new byte[4];
            CcmBlockCipher cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(Key.Secret), 32, iv));
            cipher.ProcessAadBytes(inputBuffer, 0, inputBuffer.Length);
            cipher.DoFinal(code, 0);

            // For a 9-byte input, the result holds counter bytes at 0 to 3, the value at 4 and the
            // tag at 5 to 8. The four header bytes are dropped.
            byte[] advPayload = new byte[inputBuffer.Length];
            Array.Copy(inputBuffer, 4, advPayload, 0, inputBuffer.Length - 4);
            Array.Copy(code, 0, advPayload, 5, 4);

            return advPayload;
        }

        public async Task<byte[]> EncodeCommand(byte command, byte[] payload, int? length = null) {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            // When given, length must be at least payload.Length + 5. Without it, the buffer is
            // payload.Length + 9, which leaves room for the 4-byte tag.
            if (length.HasValue && length.Value < payload.Length + 5) throw new ArgumentException("should be greater then payload.Length + 5", nameof(length));
            
            // Runs before CreateIV, which reads Key.Counter.
            using (FinderDatabase db = LanviVex.GetDatabase()) {
                await db.UpdateKeyCounter(Key);
            }
            
            byte[] iv = CreateIV();
            // Layout: command at 0, counter bytes at 1 to 4, payload from 5, and the tag in the
            // last four bytes. Example: a 2-byte payload with no length gives 11 bytes, with the
            // tag at 7 to 10. Any bytes between the payload and the tag stay zero.
            byte[] plaintext = new byte[length ?? payload.Length + 9];
            plaintext[0] = command;
            Array.Copy(iv, 6, plaintext, 1, 4);
            Array.Copy(payload, 0, plaintext, 5, payload.Length);
            
            byte[] code = new byte[4];
            CcmBlockCipher cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(Key.Secret), 32, iv));
            // The tag is computed over the full buffer while its last four bytes are still zero,
            // and is then written into those bytes.
            cipher.ProcessAadBytes(plaintext, 0, plaintext.Length);
            cipher.DoFinal(code, 0);
            Array.Copy(code, 0, plaintext, plaintext.Length - 4, 4);

            return plaintext;
        }

        public async Task<byte[]> EncodeFirmwareUpdate(byte[] payload, int extraLength) {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            
            using (FinderDatabase db = LanviVex.GetDatabase()) {
                // A key whose Id is above zero goes through the database counter update. Any other
                // key only has its counter advanced in memory by IncrementKeyCounter.
                if (Key.Id > 0) {
                    await db.UpdateKeyCounter(Key);
                } else {
                    Key.Counter = IncrementKeyCounter(Key.Counter);
                }
            }
            
            byte[] iv = CreateIV();
            // Layout: payload, four counter bytes, four tag bytes, then extraLength zero bytes.
            // Example: a 16-byte payload with extraLength 2 gives 26 bytes, with the counter at 16
            // to 19, the tag at 20 to 23 and zeros at 24 and 25.
            byte[] plaintext = new byte[payload.Length + 4 + 4 + extraLength];
            Array.Copy(payload, 0, plaintext, 0, payload.Length);
            Array.Copy(iv, 6, plaintext, payload.Length, 4);

            byte[] code = new byte[4];
            CcmBlockCipher cipher = new CcmBlockCipher(new AesEngine());
            cipher.Init(true, new AeadParameters(new KeyParameter(Key.Secret), 32, iv));
            // Only the payload and counter bytes are authenticated; the tag slot and the trailing
            // padding are left out.
            cipher.ProcessAadBytes(plaintext, 0, plaintext.Length - 4 - extraLength);
            cipher.DoFinal(code, 0);
            Array.Copy(code, 0, plaintext, plaintext.Length - 4 - extraLength, 4);

            return plaintext;
        }

        /// <summary>
        /// Keeps the low byte of a non-negative counter between 128 and 255. For example, 0 becomes
        /// 129 and 127 becomes 128. 255 first becomes 256, whose low byte is 0, so 128 is added to
        /// give 384.
        /// </summary>
        private static int IncrementKeyCounter(int counter) {
            counter++;
            if (counter % 256 < 128) counter += 128;
            return counter;
        }
    }
}
