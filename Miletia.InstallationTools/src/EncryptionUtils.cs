/*
 * Provides two separate symmetric schemes built on RijndaelManaged in CBC mode, with keys derived
 * by Rfc2898DeriveBytes. EncryptString and DecryptString use a built-in pass phrase, the
 * StringSaltKey salt and a fixed IV, and carry the cipher text as three-digit decimal byte values.
 * EncryptData and DecryptData take the pass phrase from the caller, use the DataSaltKey salt and
 * another fixed IV, and carry the cipher text as Base64. Salt, IV and text format all differ, so
 * each pair reads only its own output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Miletia.InstallationTools
{
	public class EncryptionUtils
	{
		/// <summary>
		/// Each salt feeds its key derivation, so changing one changes every key derived from it,
		/// and values encrypted earlier no longer decrypt.
		/// </summary>
		private static readonly string StringSaltKey = "SALT_PLACEHOLDER";
		private static readonly string DataSaltKey = "DATA_SALT_PLACEHOLDER"; // Do not change this

		/// <summary>
		/// Null or empty input returns an empty string instead of cipher text.
		/// </summary>
		public string EncryptString(string plainText)
		{
			if (string.IsNullOrEmpty(plainText))
				return string.Empty;

			//Data that was used to alter the encrypt/decrypt logic
			const string passPhrase = "PASSPHRASE_PLACEHOLDER"; // Can be any string
			// RijndaelManaged uses a 128-bit block by default, which is why the IV string must
			// yield exactly 16 ASCII bytes.
			const string initVector = "IV_PLACEHOLDER16"; // Must be 16 bytes

			// 256 / 8 asks the derivation for 32 bytes, which selects a 256-bit key.
			const int keysize = 256; // Can be 192 or 128

			//Setup
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
			byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

			using (Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(passPhrase, Encoding.ASCII.GetBytes(StringSaltKey)))
			{
				byte[] keyBytes = password.GetBytes(keysize / 8);
				using (RijndaelManaged symmetricKey = new RijndaelManaged())
				{
					symmetricKey.Mode = CipherMode.CBC;
					using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes))
					{
						//Encryption process and return to Base64 format.
						using (MemoryStream memoryStream = new MemoryStream())
						{
							using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
							{
								cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
								// FlushFinalBlock writes the last padded block before the memory
								// stream is read. Without it, the output would lack its final
								// block.
								cryptoStream.FlushFinalBlock();
								byte[] cipherTextBytes = memoryStream.ToArray();
								return ByteArrToString(cipherTextBytes);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes each byte as exactly three decimal digits, so the result is three times the byte
		/// count. Example: bytes 7, 42 and 200 become "007042200".
		/// </summary>
		private string ByteArrToString(byte[] byteArr)
		{
			string byteStr = "";
			byte b;
			for (int i = 0; i <= byteArr.GetUpperBound(0); i++)
			{
				b = byteArr[i];
				if (b < 10)
					byteStr = byteStr + "00" + b.ToString();
				else if (b < 100)
					byteStr = byteStr + "0" + b.ToString();
				else
					byteStr = byteStr + b.ToString();
			}
			return byteStr;
		}

		/// <summary>
		/// Reverses EncryptString with the same pass phrase, salt, IV and key size. Empty input
		/// returns an empty string.
		/// </summary>
		public string DecryptString(string cipherText)
		{
			if (string.IsNullOrEmpty(cipherText))
				return string.Empty;

			//Data that was used to alter the encrypt/decrypt logic
			const string passPhrase = "PASSPHRASE_PLACEHOLDER"; // Can be any string
			const string initVector = "IV_PLACEHOLDER16";       // Must be 16 bytes
			const int keysize = 256;           // Can be 192 or 128

			//Setup
			byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
			byte[] cipherTextBytes = StrToByteArray(cipherText);

			using (Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(passPhrase, Encoding.ASCII.GetBytes(StringSaltKey)))
			{
				byte[] keyBytes = password.GetBytes(keysize / 8);
				using (RijndaelManaged symmetricKey = new RijndaelManaged())
				{
					symmetricKey.Mode = CipherMode.CBC;
					using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes))
					{
						using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
						{
							using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
							{
								// Padded cipher text is never shorter than the plain text, so a
								// buffer of the cipher length suffices. Only decryptedByteCount
								// bytes are decoded.
								byte[] plainTextBytes = new byte[cipherTextBytes.Length];
								int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
								return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Turns consecutive three-digit groups back into bytes: "007042200" gives 7, 42 and 200.
		/// Empty input throws, and a group above 255 or holding non-digits makes byte.Parse throw.
		/// </summary>
		private byte[] StrToByteArray(string str)
		{
			if (str.Length == 0)
				throw new Exception("Invalid string value in StrToByteArray");

			byte val;
			// Length / 3 rounds down, so the input is expected to be a whole number of
			// three-character groups.
			byte[] byteArr = new byte[str.Length / 3];
			int i = 0;
			int j = 0;
			do
			{
				val = byte.Parse(str.Substring(i, 3));
				byteArr[j++] = val;
				i += 3;
			}
			while (i < str.Length);
			return byteArr;
		}

		/// <summary>
		/// Encrypts UTF-8 text with a key derived from encryptionKey and returns Base64.
		/// DecryptData with the same encryptionKey reverses it.
		/// </summary>
		public string EncryptData(string data, string encryptionKey)
		{
			byte[] byteData = Encoding.UTF8.GetBytes(data);

			//
			// Choose a RijndaelManaged object with the specified key and IV.
			using (RijndaelManaged rijndaelCipher = new RijndaelManaged
			{
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			})
			{
				byte[] salt = Encoding.ASCII.GetBytes(DataSaltKey);
				using (Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(encryptionKey, salt))
				{
					// The 32 derived bytes select a 256-bit key. The IV must be 16 bytes to match
					// the 128-bit block.
					byte[] encryptor = secretKey.GetBytes(32);
					var IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER_2");
					using (ICryptoTransform transform = rijndaelCipher.CreateEncryptor(encryptor, IV))
					{
						using (MemoryStream memoryStream = new MemoryStream())
						{
							using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write))
							{
								cryptoStream.Write(byteData, 0, byteData.Length);
								cryptoStream.FlushFinalBlock();
								cryptoStream.Close();
								return Convert.ToBase64String(memoryStream.ToArray());
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The input must be Base64, or FromBase64String throws. A different encryptionKey usually
		/// fails with a CryptographicException when the padding is checked.
		/// </summary>
		public string DecryptData(string data, string encryptionKey)
		{
			var cipherData = Convert.FromBase64String(data);
			//
			// Choose a RijndaelManaged object with the specified key and IV.
			using (RijndaelManaged rijndaelCipher = new RijndaelManaged
			{
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			})
			{
				byte[] salt = Encoding.ASCII.GetBytes(DataSaltKey);
				using (Rfc2898DeriveBytes secretKey = new Rfc2898DeriveBytes(encryptionKey, salt))
				{
					byte[] encryptor = secretKey.GetBytes(32);
					var IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER_2");
					using (ICryptoTransform transform = rijndaelCipher.CreateDecryptor(encryptor, IV))
					{
						using (MemoryStream memoryStream = new MemoryStream(cipherData))
						{
							byte[] plainTextBytes = new byte[cipherData.Length];
							CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Read);
							int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
							cryptoStream.Close();
							return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
						}
					}
				}
			}
		}
	}
}
