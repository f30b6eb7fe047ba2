using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NordaFen
{
	public class Encrypt_3DES
	{
		// Custom values for key generation
		private const string TDES_passwd = "TDES_PASSWORD_PLACEHOLDER";		// Password used for key derivation
		private const string TDES_salt = "TDES_SALT_PLACEHOLDER";			// Salt
		private const string TDES_IV = "IV_PLCHD";							// 8-char initialization vector (8*8=64-bit block size)
		private const string TDES_hash_algorithm = "SHA1";					// Hashing method
		private const int TDES_passwd_iterations = 3;						// Number of hash iterations
		private const int TDES_key_size = 192;								// Key size 128 or 192 bits

		// Byte values based on the internal settings
		private byte[] _IVBytes;											// Initialization vector as bytes
		private byte[] _SaltBytes;											// Salt as bytes
		private byte[] _KeyBytes;											// Key as bytes (initialized with defined size)

		// Class objects
		private PasswordDeriveBytes _DerivedPassword;

		// Constructor - Initializes salt, IV, password, and key using above string settings
		public Encrypt_3DES()
		{
			// Convert the salt and IV strings to bytes for use later
			this._IVBytes = System.Text.Encoding.ASCII.GetBytes(TDES_IV);
			this._SaltBytes = System.Text.Encoding.ASCII.GetBytes(TDES_salt);

			// Create the derived password hash based on above settings
			this._DerivedPassword = new PasswordDeriveBytes(TDES_passwd, this._SaltBytes, TDES_hash_algorithm, TDES_passwd_iterations);

			// Create a key of the specified size as a byte array
			this._KeyBytes = this._DerivedPassword.GetBytes(TDES_key_size / 8);
		}

		// ==========================================================
		// Encrypt given plaintext and return ciphertext as a base-64

		public string Encrypt(string PlainText)
		{
			if (string.IsNullOrEmpty(PlainText))
				return "";

			// Convert the text string to a UTF8-encoded byte array
			byte[] PlainTextBytes = System.Text.Encoding.UTF8.GetBytes(PlainText);
			byte[] CipherBytes = null;

			// Set up the service provider and specify options.
			TripleDESCryptoServiceProvider TDESCipher = new TripleDESCryptoServiceProvider();
			TDESCipher.Mode = CipherMode.CBC;

			// Create encryptor, provide key and IV, and encrypt in memory, closing result
			using (ICryptoTransform Encryptor = TDESCipher.CreateEncryptor(this._KeyBytes, this._IVBytes))
			{
				using (MemoryStream MemStreamEncrypt = new MemoryStream())
				{
					using (CryptoStream CStreamEncrypt = new CryptoStream(MemStreamEncrypt, Encryptor, CryptoStreamMode.Write))
					{
						CStreamEncrypt.Write(PlainTextBytes, 0, PlainTextBytes.Length);		// Write encrypted text bytes to stream
						CStreamEncrypt.FlushFinalBlock();										// Make sure stream is complete
						CipherBytes = MemStreamEncrypt.ToArray();								// Get byte array of ciphertext
					}
				}
			}

			TDESCipher.Clear();

			return Convert.ToBase64String(CipherBytes);
		}


		// ==========================================================
		// Decrypt given ciphertext and return plaintext, or "" when it cannot be decrypted

		public string Decrypt(string CipherText)
		{
			try
			{
				if (string.IsNullOrEmpty(CipherText))
					return "";

				// Convert the ciphertext base64 string to byte array (assumes it was base64-encoded)
				byte[] CipherTextBytes = System.Convert.FromBase64String(CipherText);

				// Set up the service provider and specify options.
				TripleDESCryptoServiceProvider TDESCipher = new TripleDESCryptoServiceProvider();
				TDESCipher.Mode = CipherMode.CBC;

				// Create decryptor, provide key and IV, and decrypt in memory
				byte[] OriginalTextBytes;
				using (ICryptoTransform Decryptor = TDESCipher.CreateDecryptor(this._KeyBytes, this._IVBytes))
				{
					OriginalTextBytes = Decryptor.TransformFinalBlock(CipherTextBytes, 0, CipherTextBytes.Length);
				}

				TDESCipher.Clear();

				// Convert returned decrypted bytes to a string (using UTF8)
				return Encoding.UTF8.GetString(OriginalTextBytes);
			}
			catch (Exception)
			{
				return "";
			}
		}

	} // END CLASS DEFINITION Encrypt_3DES
} // END NAMESPACE
