using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace NordaFen
{
	/// <summary>
	/// Key and IV are fixed by the constants below, so Decrypt only reverses text produced with
	/// these same values, and equal plaintexts give equal ciphertexts.
	/// </summary>
	public class Encrypt_AES
	{
		// Custom values for key generation
		private const string AES_passwd = "AES_PASSWORD_PLACEHOLDER";		// Password used for key derivation
		private const string AES_salt = "AES_SALT_PLACEHOLDER";			// Salt
		/// <summary>
		/// Must stay 16 ASCII characters: ASCII gives one byte per character, and CreateEncryptor
		/// throws if the IV is not 16 bytes.
		/// </summary>
		private const string AES_IV = "IV_PLACEHOLDER16";					// 16-char initialization vector (16*8=128-bit block size)
		private const string AES_hash_algorithm = "SHA1";					// Hashing method
		private const int AES_passwd_iterations = 3;						// Number of hash iterations
		/// <summary>
		/// The constructor turns this into 256 / 8 = 32 key bytes.
		/// </summary>
		private const int AES_key_size = 256;								// Key size 128, 192, or 256 bits

		// Byte values based on the internal settings
		private byte[] _IVBytes;											// Initialization vector as bytes
		private byte[] _SaltBytes;											// Salt as bytes
		private byte[] _KeyBytes;											// Key as bytes (initialized with defined size)

		// Class objects
		private PasswordDeriveBytes _DerivedPassword;

		// Constructor - Initializes salt, IV, password, and key using above string settings
		public Encrypt_AES()
		{
			// Convert the salt and IV strings to bytes for use later
			this._IVBytes = System.Text.Encoding.ASCII.GetBytes(AES_IV);
			this._SaltBytes = System.Text.Encoding.ASCII.GetBytes(AES_salt);

			// Create the derived password hash based on above settings
			this._DerivedPassword = new PasswordDeriveBytes(AES_passwd, this._SaltBytes, AES_hash_algorithm, AES_passwd_iterations);

			// Create a key of the specified size as a byte array
			this._KeyBytes = this._DerivedPassword.GetBytes(AES_key_size / 8);
		}

		// ==========================================================
		// Encrypt given plaintext and return ciphertext as a base-64

		public string Encrypt(string PlainText)
		{
			try
			{
				// Empty input maps to empty output without encrypting, and Decrypt maps an empty
				// string back the same way.
				if (string.IsNullOrEmpty(PlainText))
					return "";

				// Convert the text string to a UTF8-encoded byte array
				byte[] PlainTextBytes = System.Text.Encoding.UTF8.GetBytes(PlainText);
				byte[] CipherBytes = null;

				// Set up the service provider and specify options.
				RijndaelManaged RijndaelCipher = new RijndaelManaged();
				// Default PKCS7 padding rounds up to whole 16-byte blocks: 5 UTF-8 bytes become 16
				// cipher bytes and 24 Base64 characters.
				RijndaelCipher.Mode = CipherMode.CBC;

				// Create encryptor, provide key and IV, and encrypt in memory, closing result
				using (ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(this._KeyBytes, this._IVBytes))
				{
					using (MemoryStream MemStreamEncrypt = new MemoryStream())
					{
						using (CryptoStream CStreamEncrypt = new CryptoStream(MemStreamEncrypt, Encryptor, CryptoStreamMode.Write))
						{
							CStreamEncrypt.Write(PlainTextBytes, 0, PlainTextBytes.Length);		// Write encrypted text bytes to stream
							// Writes the padded last block; calling ToArray before this would miss
							// it.
							CStreamEncrypt.FlushFinalBlock();										// Make sure stream is complete
							CipherBytes = MemStreamEncrypt.ToArray();								// Get byte array of ciphertext
							MemStreamEncrypt.Close();
							CStreamEncrypt.Close();
						}
					}
				}

				RijndaelCipher.Clear();

				return Convert.ToBase64String(CipherBytes);
			}
			catch
			{
				// Encrypt failures reach the caller, unlike Decrypt, which turns them into an
				// empty string.
				throw;
			}
		}


		// ==========================================================
		// Decrypt given ciphertext and return plaintext

		public string Decrypt(string CipherText)
		{
			try
			{
				if (string.IsNullOrEmpty(CipherText))
					return "";

				// Convert the ciphertext base64 string to byte array (assumes it was base64-encoded)
				byte[] CipherTextBytes = System.Convert.FromBase64String(CipherText);
				// Padding is removed on decrypt, so the plaintext never exceeds the ciphertext
				// length and this buffer is large enough.
				byte[] OriginalTextBytes = new byte[CipherTextBytes.Length];
				int ByteCount = 0;

				// Set up the service provider and specify options.
				RijndaelManaged RijndaelCipher = new RijndaelManaged();
				RijndaelCipher.Mode = CipherMode.CBC;

				// Create decryptor, provide key and IV, and decrypt in memory, closing result
				using (ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(this._KeyBytes, this._IVBytes))
				{
					using (MemoryStream MemStreamDecrypt = new MemoryStream(CipherTextBytes))
					{
						using (CryptoStream CStreamDecrypt = new CryptoStream(MemStreamDecrypt, Decryptor, CryptoStreamMode.Read))
						{
							ByteCount = CStreamDecrypt.Read(OriginalTextBytes, 0, OriginalTextBytes.Length);
							MemStreamDecrypt.Close();
							CStreamDecrypt.Close();
						}
					}
				}

				RijndaelCipher.Clear();

				// Convert returned decrypted bytes to a string (using UTF8)
				return Encoding.UTF8.GetString(OriginalTextBytes, 0, ByteCount);
			}
			catch (Exception)
			{
				// Bad Base64, a wrong key or broken padding all return "", the same result as an
				// empty input.
				return "";
			}
		}

	} // END CLASS DEFINITION Encrypt_AES
} // END NAMESPACE
