using System;
using System.Security.Cryptography;
using System.Text;

namespace CodeStage.AntiCheat.ObscuredTypes
{
	/// <summary>
	/// Encodings for the game's own data: battle numbers kept as strings while a battle runs
	/// (BattleEncryptFast/BattleDecryptFast), the battle save and the local bundle list (AES,
	/// EncryptString/Decrypt), and the hashes that check them (MD5 of the save, CRC32 of a bundle).
	/// </summary>
	public static class DeEncode
	{
		/// <summary>
		/// Default key of the battle encoding, used when no key is passed.
		/// </summary>
		public static string encodeWords = "59076247955067694624341737726362";

		/// <summary>
		/// Encodes a battle number as 16 hex digits: an 8-digit mask made from the key, then the
		/// value XOR the mask. The mask travels with the value, so a value encoded under one key
		/// reads back under any other (the battle code encodes and decodes the same damage with
		/// different keys).
		/// </summary>
		public static string BattleEncryptFast(int value, string key = null)
		{
			uint mask = KeyMask(key ?? encodeWords);
			return mask.ToString("x8") + (((uint)value) ^ mask).ToString("x8");
		}

		/// <summary>
		/// A flag (the win flag) is encoded as 1 or 0.
		/// </summary>
		public static string BattleEncryptFast(bool value, string key = null)
		{
			return BattleEncryptFast(value ? 1 : 0, key);
		}

		/// <summary>
		/// Reads back a number written by BattleEncryptFast. An empty or malformed string (a
		/// battle result that was never given a value) reads as 0.
		/// </summary>
		public static int BattleDecryptFast(string text, string key = null)
		{
			if (string.IsNullOrEmpty(text) || text.Length != 16)
			{
				return 0;
			}
			uint mask;
			uint masked;
			if (!uint.TryParse(text.Substring(0, 8), System.Globalization.NumberStyles.HexNumber, null, out mask) ||
			    !uint.TryParse(text.Substring(8, 8), System.Globalization.NumberStyles.HexNumber, null, out masked))
			{
				return 0;
			}
			return (int)(masked ^ mask);
		}

		// FNV-1a of the key's characters; never 0, so the value is always masked.
		static uint KeyMask(string key)
		{
			uint hash = 2166136261;
			foreach (char c in key)
			{
				hash ^= c;
				hash *= 16777619;
			}
			return hash == 0 ? 0x5bd1e995 : hash;
		}

		/// <summary>
		/// AES (CBC, PKCS7) of the UTF-8 text, as base64. The key string's UTF-8 bytes are padded
		/// with zeros to 16, 24 or 32 bytes (cut at 32), the IV's to 16.
		/// </summary>
		public static string EncryptString(string text, string key, string iv)
		{
			using (Aes aes = CreateAes(key, iv))
			using (ICryptoTransform encryptor = aes.CreateEncryptor())
			{
				byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
				byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
				return Convert.ToBase64String(cipher);
			}
		}

		/// <summary>
		/// Reverses EncryptString with the same key and IV.
		/// </summary>
		public static string Decrypt(string text, string key, string iv)
		{
			if (string.IsNullOrEmpty(text))
				return string.Empty;
			using (Aes aes = CreateAes(key, iv))
			using (ICryptoTransform decryptor = aes.CreateDecryptor())
			{
				byte[] cipher = Convert.FromBase64String((text ?? string.Empty).Trim());
				byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
				return Encoding.UTF8.GetString(plain);
			}
		}

		static Aes CreateAes(string key, string iv)
		{
			byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? string.Empty);
			int keySize = keyBytes.Length <= 16 ? 16 : (keyBytes.Length <= 24 ? 24 : 32);
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.PKCS7;
			aes.Key = Fit(keyBytes, keySize);
			aes.IV = Fit(Encoding.UTF8.GetBytes(iv ?? string.Empty), 16);
			return aes;
		}

		static byte[] Fit(byte[] bytes, int size)
		{
			byte[] result = new byte[size];
			Array.Copy(bytes, result, Math.Min(bytes.Length, size));
			return result;
		}

		/// <summary>
		/// MD5 of the UTF-8 text as 32 lower-case hex digits.
		/// </summary>
		public static string GetMd5Hash(string text)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
				StringBuilder sb = new StringBuilder(32);
				foreach (byte b in hash)
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}

		static uint[] crcTable;

		/// <summary>
		/// CRC-32 (the zip/PNG polynomial) of the bytes as 8 lower-case hex digits; the form of
		/// BundleList.URLVersionPair.newCRC.
		/// </summary>
		public static string GetCRC32Hash(byte[] data)
		{
			if (crcTable == null)
			{
				uint[] table = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
					{
						c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
					}
					table[n] = c;
				}
				crcTable = table;
			}
			uint crc = 0xFFFFFFFF;
			if (data != null)
			{
				foreach (byte b in data)
				{
					crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
				}
			}
			return (crc ^ 0xFFFFFFFF).ToString("x8");
		}
	}
}
