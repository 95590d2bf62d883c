/*
 * Provides UTF-8 conversion, SHA-256 hashing, random bytes and Rijndael CBC encryption. Encrypt
 * and Decrypt hash the given key to 256 bits, and a password is hashed before that, so it is
 * hashed twice. Encrypted output is a random IV followed by the ciphertext. Hide puts a random
 * 16-byte key in front of that output, and Unhide splits it off again.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Common.Resources {
	public class CryptoUtil {
		const int HideKeyLength = 16;

		public static byte[] GetBytes(string data) {
			return Encoding.UTF8.GetBytes(data);
		}

		public static string GetString(byte[] data) {
			return Encoding.UTF8.GetString(data);
		}

		public static byte[] Hash(string data) {
			return Hash(GetBytes(data));
		}

		public static byte[] Hash(byte[] data) {
			using (var algo = new SHA256Managed()) {
				return algo.ComputeHash(data);
			}
		}

		public static byte[] SecureRandom(int numBytes) {
			using (var random = new RNGCryptoServiceProvider()) {
				var bytes = new byte[numBytes];
				random.GetBytes(bytes);
				return bytes;
			}
		}

		public static byte[] Hide(byte[] data) {
			var key = SecureRandom(HideKeyLength);
			return key.Concat(Encrypt(data, key)).ToArray();
		}

		public static byte[] Encrypt(byte[] data, string password) {
			return Encrypt(data, Hash(password));
		}

		public static byte[] Encrypt(byte[] data, byte[] key) {
			using (var aes = CreateAes()) {
				aes.Key = Hash(key);

				var encrypted = aes.CreateEncryptor()
					.TransformFinalBlock(data, 0, data.Length);
				return aes.IV.Concat(encrypted).ToArray();
			}
		}

		public static byte[] Unhide(byte[] data) {
			// Bytes 0 to 15 are the key; the rest is IV plus ciphertext as produced by Encrypt.
			return Decrypt(data.CopyRange(HideKeyLength, data.Length), data.CopyRange(0, HideKeyLength));
		}

		public static byte[] Decrypt(byte[] data, string password) {
			return Decrypt(data, Hash(password));
		}

		public static byte[] Decrypt(byte[] data, byte[] key) {
			using (var aes = CreateAes()) {
				aes.Key = Hash(key);
				// Decrypt must read the same IV length that Encrypt prepended, which CreateAes
				// fixes at the block size.
				aes.IV = data.CopyRange(0, aes.IV.Length);

				return aes.CreateDecryptor().TransformFinalBlock(data, aes.IV.Length, data.Length - aes.IV.Length);
			}
		}

		static RijndaelManaged CreateAes() {
			var aes = new RijndaelManaged {
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			};
			// A 256-bit block, not 128, makes the IV 32 bytes, so ciphertext is only readable with
			// these same settings.
			aes.BlockSize = aes.KeySize = 256;
			aes.IV = SecureRandom(aes.BlockSize / 8);
			return aes;
		}
	}
}
