using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace BradeBex.General
{
	/// <summary>
	/// Summary description for Crypto.
	/// </summary>
	public class Crypto
	{
		/// <summary>
		/// Encrypt and Decrypt derive the same key from this seed, so changing it makes earlier
		/// ciphertexts unreadable.
		/// </summary>
		private static string keySeed="<key-seed>";

		// 
		// Encrypt( string receives original string and return encrypted string
		//
		public static string Encrypt( string input)
		  {
		    // First 24 hex digits of the seed's MD5, taken as 24 ASCII bytes, which is the 192-bit
		    // key size TripleDES accepts.
		    string key = MD5SUM( System.Text.Encoding.ASCII.GetBytes( keySeed)).Substring( 0, 24);


			// Leading and trailing whitespace does not survive a round trip.
			input = input.Trim();
			//converting characters of key,input into array of bytes
			ASCIIEncoding encoding = new ASCIIEncoding();
			TripleDES keyDES3 = TripleDES.Create();
			// Zero padding adds no length marker, so Decrypt strips trailing NUL characters, and
			// input ending in NUL cannot round-trip.
			keyDES3.Padding = PaddingMode.Zeros;
			keyDES3.Mode = CipherMode.ECB;
			keyDES3.Key = encoding.GetBytes( key);
			keyDES3.GenerateIV();
			//creating stream object to store data
			MemoryStream mStream = new MemoryStream();
			//creating cryptostream object to provide encryption
			CryptoStream DES3Encrypt = new CryptoStream( mStream, keyDES3.CreateEncryptor(),
				CryptoStreamMode.Write);
			// UTF-8, as Decrypt's StreamReader reads it back; ASCII text gives the same bytes.
			DES3Encrypt.Write( Encoding.UTF8.GetBytes(input),0,Encoding.UTF8.GetByteCount(input));
			//reading data from stream object
			DES3Encrypt.FlushFinalBlock();
			byte[] buff=mStream.ToArray();
			mStream.Close();
			DES3Encrypt.Close();
			//returning encryptted string
			return Convert.ToBase64String(buff,0,buff.GetLength(0)).Trim();
		}

		//
		// Decrypt( string receives encrypted string and return original string
		//
		public static string Decrypt(string input)
		{
		    // Must match the key derivation in Encrypt.
		    string key = MD5SUM( System.Text.Encoding.ASCII.GetBytes( keySeed)).Substring( 0, 24);


			//converting characters of key,input into array of bytes
			ASCIIEncoding encoding = new ASCIIEncoding();
			TripleDES keyDES3 = TripleDES.Create();
			keyDES3.Padding = PaddingMode.Zeros;
			keyDES3.Mode = CipherMode.ECB;
			keyDES3.Key = encoding.GetBytes( key);
			//converting input string into array of bytes
			byte[] buffer = Convert.FromBase64String( input);

			MemoryStream mStreamDecrypt = new MemoryStream(buffer,0,buffer.Length);
			//creating stream object and providing it data to provide decryption
			ICryptoTransform transform1 = keyDES3.CreateDecryptor();
			CryptoStream DES3Decrypt = new CryptoStream(mStreamDecrypt,
				transform1,
				CryptoStreamMode.Read);
			//reading the decrypted data
			StreamReader sReaderDecrypt=new StreamReader(DES3Decrypt);
			string strDecrypted=sReaderDecrypt.ReadToEnd();
			strDecrypted = strDecrypted.Trim();
			// Removes the zero bytes that filled out the last 8-byte block.
			while ( strDecrypted.Length > 0 && strDecrypted[strDecrypted.Length-1] == 0) {
				strDecrypted = strDecrypted.Substring( 0, strDecrypted.Length-1);
			}
			//returning decrypted string

			return strDecrypted;
		}

		// Create Fingerprint 
		//
		private static string MD5SUM(byte[] FileOrText)
		{
			MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
			byte[]result = md5Provider.ComputeHash(FileOrText);
			// 32 lowercase hex digits with no separators.
			return BitConverter.ToString(result).Replace("-","").ToLower();
		}
	}
}
