using System;
using System.Text;

namespace Cyverex.PolicyManager.Common
{
	/// <summary>
	/// Hashes trimmed text, lowercased first when IsCaseInsensetive is true. For example, "  Abc "
	/// and "abc" then give the same 32-character hash. A hash only verifies with the same
	/// IsCaseInsensetive setting it was made with.
	/// </summary>
	public class MD5Hasher
	{
		public MD5Hasher(bool isCaseInsensetive)
		{
			IsCaseInsensetive = isCaseInsensetive;
		}

		//property to chose what to do Caps of small letters
		public bool IsCaseInsensetive { get; set; }

		//get hash from string and return string
		public string GetHash(string source)
		{
			// Blank input returns an empty string, and VerfiyHash rejects blank input, so an empty
			// stored hash never matches.
			if (string.IsNullOrWhiteSpace(source))
			{
				return String.Empty;
			}

			string preparedSource = source.Trim();
			//ok if case insertsivity is tru - all you to lower
			if (IsCaseInsensetive)
			{
				// ToLower follows the current culture, so some letters can lowercase differently
				// between machines.
				preparedSource = preparedSource.ToLower();
			}

			// Any failure while hashing also returns an empty string.
			string returnVal = String.Empty;
			try
			{
				using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
				{
					returnVal = GetMd5Hash(md5Hash, preparedSource);
				}
			}
			catch(Exception)
			{

			}
			return returnVal;
		}

		//verify hash to match to source records, string
		public bool VerfiyHash(string storedHash, string source)
		{
			if (String.IsNullOrWhiteSpace(source) || String.IsNullOrWhiteSpace(storedHash))
			{
				return false;
			}

			string preparedSource = source.Trim();
			storedHash = storedHash.Trim();
			if (IsCaseInsensetive)
			{
				preparedSource = preparedSource.ToLower();
			}

			bool matches = false;
			try
			{
				using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
				{
					matches = VerifyMd5Hash(md5Hash, preparedSource, storedHash);
				}
			}
			catch (Exception)
			{

			}
			return matches;
		}

		//get md5 hash - must be not null, exist, and not an empty string
		private static string GetMd5Hash(System.Security.Cryptography.MD5 md5Hash, string input)
		{
			byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
			StringBuilder sBuilder = new StringBuilder();

			for (int i = 0; i < data.Length; i++)
			{
				// "x2" gives two lowercase hex digits per byte, so 16 bytes become 32 characters.
				sBuilder.Append(data[i].ToString("x2"));
			}
			return sBuilder.ToString();
		}

		//verify hash
		private static bool VerifyMd5Hash(System.Security.Cryptography.MD5 md5Hash, string input, string hash)
		{
			string hashOfInput = GetMd5Hash(md5Hash, input);
			// The case of hex digits is ignored, so an uppercase stored hash still matches.
			StringComparer comparer = StringComparer.OrdinalIgnoreCase;

			if (comparer.Compare(hashOfInput, hash) == 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
