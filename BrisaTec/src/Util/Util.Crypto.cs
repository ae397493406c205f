using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace BrisaTec.Util
{
	/// <summary>
	/// Salted password encryption derives both key and IV from the password and salt, so the same
	/// inputs always give the same ciphertext. The prefix-salt methods instead take a raw 32-byte
	/// key and store a random IV in front of the output.
	/// </summary>
	public class Crypto
	{	
		private const int Rfc2898Iterations = 1000;	// For Password based authentication (which we do use), this number is used to iterate some crypto magic. 1000 is the minimum.

		public const int AesKeySize = 256; // The number of bits in the Key (32 bytes). This is also used to determine the Block Size being used for IV. See RijndaelManaged implementation.

		/// <summary>
		/// Encrypt the given data and return the encrypted bytes with the AES Encryption Algorithm.
		/// If salt length is less than 8 bytes it will add any padding make it 8 bytes.
		/// AES encryption uses a secret key of a variable length (128-bit, 192-bit or 256-bit). This key encrypts and decrypts the data.
		/// </summary>
		public static byte[] AESEncrypt(byte[] data, byte[] password, byte[] salt)
		{
			byte[] encryptedBytes = null;

			// On failed argument checks the method returns null rather than throwing, so callers
			// must handle a null result.
			if (XDebug.Verify(data != null && password != null && password.Length > 0 && salt != null && salt.Length > 0))
			{
				// Rfc2898DeriveBytes requires a salt of at least 8 bytes. Shorter salts are padded
				// with zeros, so "ab" and "ab\0" derive the same key.
				salt = extendSalt(salt);

				Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, salt, Rfc2898Iterations);

				using (Aes AES = new AesManaged())
				{
					AES.KeySize = AesKeySize;
					// Key and IV come from one derivation stream, so their order matters. The key
					// takes the first 32 bytes and the IV the next 16. Swapping these calls would
					// make every previously encrypted file undecryptable.
					AES.Key = pdb.GetBytes(AES.KeySize / 8);
					AES.IV = pdb.GetBytes(AES.BlockSize / 8);

					using (MemoryStream ms = new MemoryStream())
					using (CryptoStream cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
					{
						cs.Write(data, 0, data.Length);
						// Closing the CryptoStream writes the final padded block. Reading the
						// MemoryStream before this would drop the last block.
						cs.Close();
						encryptedBytes = ms.ToArray();
					}
				}
			}

			return encryptedBytes;
		}

		/// <summary>
		/// Decrypt the given data and return the decrypted bytes with the AES Encryption Algorithm.
		/// If salt length is less than 8 bytes it will add any padding make it 8 bytes.
		/// AES encryption uses a secret key of a variable length (128-bit, 192-bit or 256-bit). This key encrypts and decrypts the data.
		/// </summary>
		public static byte[] AESDecrypt(byte[] bytes, byte[] password, byte[] salt)
		{
			using (MemoryStream ms = new MemoryStream(bytes))
			{
				return AESDecrypt(ms, password, salt);
			}
		}

		/// <summary>
		/// Decrypt the given data and return the decrypted bytes with the AES Encryption Algorithm.
		/// If salt length is less than 8 bytes it will add any padding make it 8 bytes.
		/// AES encryption uses a secret key of a variable length (128-bit, 192-bit or 256-bit). This key encrypts and decrypts the data.
		/// </summary>
		public static byte[] AESDecrypt(Stream bytes, byte[] password, byte[] salt)
		{
			byte[] decryptedBytes = null;

			if (XDebug.Verify(bytes != null && password != null && password.Length > 0 && salt != null && salt.Length > 0))
			{
				salt = extendSalt(salt);

				Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(password, salt, Rfc2898Iterations);

				using (Aes AES = new AesManaged())
				{
					AES.KeySize = AesKeySize;
					AES.Key = pdb.GetBytes(AES.KeySize / 8);
					AES.IV = pdb.GetBytes(AES.BlockSize / 8);

					using (MemoryStream ms = new MemoryStream())
					using (CryptoStream cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
					{
						CopyTo(bytes, cs);
						// A wrong password or corrupt input throws CryptographicException here,
						// because the padding check fails. This overload does not catch it.
						cs.FlushFinalBlock();
						cs.Close();
						decryptedBytes = ms.ToArray();
					}
				}
			}

			return decryptedBytes;
		}

		public static byte[] AESEncryptPrefixSalt(string data, byte[] password)
		{
			return AESEncryptPrefixSalt(Encoding.UTF8.GetBytes(data), password);
		}
		public static byte[] AESEncryptPrefixSalt(byte[] data, byte[] password)
		{
			using (MemoryStream ms = new MemoryStream(data))
			{
				return AESEncryptPrefixSalt(ms, password);
			}
		}
		public static byte[] AESEncryptPrefixSalt(Stream data, byte[] password)
		{
			byte[] encryptedBytes = null;

			// The password is used directly as the AES key, so it must be exactly 32 bytes. Any
			// other length returns null.
			if (XDebug.Verify(data != null && password != null && password.Length == AesKeySize / 8))
			{
				using (Aes AES = new AesManaged())
				{
					AES.KeySize = AesKeySize;
					AES.Key = password;
					AES.GenerateIV();

					using (MemoryStream ms = new MemoryStream())
					{
						// The random 16-byte IV is written unencrypted ahead of the ciphertext.
						// AESDecryptPrefixSalt reads exactly these bytes back first.
						ms.Write(AES.IV, 0, AES.IV.Length);

						using (CryptoStream cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
						{
							CopyTo(data, cs);
							cs.FlushFinalBlock();
							cs.Close();
						}

						encryptedBytes = ms.ToArray();
					}
				}
			}
			return encryptedBytes;
		}
		public static XResult<byte[]> AESDecryptPrefixSalt(byte[] data, byte[] password)
		{
			using (MemoryStream ms = new MemoryStream(data))
			{
				return AESDecryptPrefixSalt(ms, password);
			}
		}
		public static XResult<byte[]> AESDecryptPrefixSalt(Stream encryptedData, byte[] password)
		{
			if (encryptedData == null)
			{
				return XResult<byte[]>.FromError(new XResultErrorArgumentNull(nameof(encryptedData)));
			}
			if (password == null)
			{
				return XResult<byte[]>.FromError(new XResultErrorArgumentNull(nameof(password)));
			}
			if (password.Length != AesKeySize / 8)
			{
				return XResult<byte[]>.FromError(string.Format(
					"Expected password to be {0} bytes. Got {1}", AesKeySize / 8, password.Length));
			}

			byte[] decryptedBytes = null;

			using (Aes aes = new AesManaged())
			{
				aes.KeySize = AesKeySize;
				aes.Key = password;
				// 16 bytes is the AES block size, which matches the IV length written by
				// AESEncryptPrefixSalt. A stream shorter than 16 bytes returns an error result
				// instead of throwing.
				var ivXr = ReadExpectedLength(encryptedData, 128 / 8);
				if (ivXr.IsFaulted)
				{
					return ivXr;
				}
				aes.IV = ivXr.Result;

				using (MemoryStream ms = new MemoryStream())
				{
					try
					{
						using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
						{
							CopyTo(encryptedData, cs);
							cs.FlushFinalBlock();
							cs.Close();
						}
					}
					catch (CryptographicException e)
					{
						// Decryption failures from a bad key or truncated data become an error
						// result, also when disposing the stream retries the failed final block.
						// Other exception types still propagate.
						return XResult<byte[]>.FromError(string.Format(
							"Failed to decrypt: {0}", e));
					}

					decryptedBytes = ms.ToArray();
				}
			}

			return XResult.FromResult(decryptedBytes);
		}

		/// <summary>
		/// Attempts to read exactly length bytes from the stream.
		/// The last n bytes in a buffer may not be zero, so we must read specific lengths
		/// in order to prevent the last block of bytes from never being flushed.
		/// </summary>
		/// <returns>The result.</returns>
		private static XResult<byte[]> ReadExpectedLength(Stream stream, int length)
		{
			var buffer = new byte[length];

			var readExpectedLengthXr = ReadExpectedLength(stream, buffer, 0, length);
			if (readExpectedLengthXr.IsFaulted)
			{
				return XResult<byte[]>.FromError(readExpectedLengthXr.Error);
			}

			return XResult.FromResult(buffer);
		}
		private static XResult ReadExpectedLength(Stream stream, byte[] buffer, int offset, int length)
		{
			var bytesRead = 0;

			while (bytesRead < length)
			{
				// Stream.Read may return fewer bytes than requested, so this loops until the full
				// length arrives. A zero return means end of stream.
				var read = stream.Read(buffer, offset + bytesRead, length - bytesRead);

				if (read == 0)
				{
					return XResult.FromError(string.Format(
						"Read {0}. Expected to read {1}. Reached end of stream.",
						bytesRead, length));
				}

				bytesRead += read;
			}

			return XResult.SuccessInstance;
		}

		private static void CopyTo(Stream source, Stream destination, int bufferSize = 16 * 1024)
		{
			byte[] array = new byte[bufferSize];
			int count;
			// Copies in 16 KB chunks until Read returns 0. A source positioned at its end copies
			// nothing.
			while ((count = source.Read(array, 0, array.Length)) > 0)
			{
				destination.Write(array, 0, count);
			}
		}

		/// <summary>
		/// If salt length is less than 8 bytes it will add any padding make it 8 bytes.
		/// </summary>
		private static byte[] extendSalt(byte[] salt)
		{
			// Ensure salt is eight bytes
			if (salt.Length < 8)
			{
				byte[] newSalt = new byte[8];
				for (int i = 0; i < salt.Length; ++i)
				{
					newSalt[i] = salt[i];
				}
				for (int i = salt.Length; i < 8; ++i)
				{
					newSalt[i] = 0;
				}
				salt = newSalt;
			}

			return salt;
		}

		public static string GetMd5Hash(MD5 md5Hash, byte[] buffer)
		{
			// Compute the hash.
			byte[] data = md5Hash.ComputeHash(buffer);

			// Create a new Stringbuilder to collect the bytes
			// and create a string.
			StringBuilder sBuilder = new StringBuilder();

			// Loop through each byte of the hashed data 
			// and format each one as a hexadecimal string.
			for (int i = 0; i < data.Length; i++)
			{
				// "x2" gives two lowercase hex digits per byte, so an MD5 hash becomes a
				// 32-character string.
				sBuilder.Append(data[i].ToString("x2"));
			}

			// Return the hexadecimal string.
			return sBuilder.ToString();
		}
	}
}
