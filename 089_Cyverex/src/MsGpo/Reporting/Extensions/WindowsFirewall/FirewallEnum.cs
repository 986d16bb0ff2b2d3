/*
 * Converts between the firewall enum types and their display strings. For six enum types, Parse
 * and ToString use case-insensitive SortedList tables built once in the static constructor. For
 * any other enum they fall back to Enum.Parse and the value's own ToString. Both directions end at
 * the name Unknown when nothing matches, so every enum passed in must define an Unknown member.
 * SelectDictionary picks the table by exact type, and the private constructor leaves the static
 * methods as the only way in.
 */
using System;
using System.Collections;
using System.Globalization;

namespace MsGpo.Reporting.Extensions.WindowsFirewall
{
	public sealed class FirewallEnum
	{
		/// <summary>
		/// Only the static constructor fills these tables; nothing here changes them afterwards.
		/// </summary>
		static SortedList KeyExchangeAlgorithmDictionary = null;
		static SortedList EncryptionAlgorithmDictionary = null;
		static SortedList HashAlgorithmDictionary = null;
		static SortedList AHHashAlgorithmDictionary = null;
		static SortedList ESPHashAlgorithmDictionary = null;
		static SortedList ProtocolDictionary = null;

		//keys for Enums
		private const string unknown = "Unknown";
		/// <summary>
		/// These strings are table keys and also the text ToString returns. md5, sha_1, sha_256 and
		/// the GMAC and GCM keys appear in several tables, which is allowed because each table is
		/// separate.
		/// </summary>
		private const string dh1 = "DH1";
		private const string dh2 = "DH2";
		private const string dh2048 = "DH2048";
		private const string ecdh_256 = "ECDH-256";
		private const string ecdh_384 = "ECDH-384";
		private const string sha_256 = "SHA-256";
		private const string sha_384 = "SHA-384";
		private const string des = "DES";
		private const string item3des = "3DES";
		private const string aes_128 = "AES-128";
		private const string aes_192 = "AES-192";
		private const string aes_256 = "AES-256";
		private const string aes_gcm_128 = "AES-GCM-128";
		private const string aes_gcm_192 = "AES-GCM-192";
		private const string aes_gcm_256 = "AES-GCM-256";
		private const string md5 = "MD5";
		private const string sha_1 = "SHA1";
		private const string ah = "AH";
		private const string esp = "ESP";
		private const string ahesp = "AH&ESP";
		private const string aes_gmac_128 = "AES-GMAC-128";
		private const string aes_gmac_192 = "AES-GMAC-192";
		private const string aes_gmac_256 = "AES-GMAC-256";

		/// <summary>
		/// Parses a String for an enum value, with the given Enum type
		/// </summary>
		/// <param name="enumType">Enum type</param>
		/// <param name="enumText">Enum value in String representation</param>
		/// <returns>Enum Value</returns>
		public static object Parse(Type enumType, string enumText)
		{
			// A null table means enumType is not one of the six mapped types.
			SortedList dictionary = SelectDictionary(enumType);
			object result;

			if (dictionary != null)
			{
				// SortedList returns null for a missing key, and the Unknown fallback below
				// catches that case. Matching uses the table's comparer, so "aes-128" finds
				// EncryptionAlgorithm.AES128. A null enumText throws here instead of falling back.
				result = dictionary[enumText];
			}
			else
			{
				try
				{
					// Parses the member name without regard to case. Enum.Parse also accepts
					// numeric text, so "7" yields the value 7 even if no member has it. Any
					// failure, including null text (ArgumentNullException derives from
					// ArgumentException), falls through to Unknown.
					result = Enum.Parse(enumType, enumText, true);
				}
				catch (ArgumentException)
				{
					result = null;
				}
			}

			if (result == null)
			{
				// Throws if enumType has no member named Unknown in any case; this is the one
				// failure the method does not absorb. For example, Parse(typeof(Protocol), "GRE")
				// misses the table and ends here with Protocol's Unknown member.
				result = Enum.Parse(enumType, FirewallEnum.unknown, true);
			}

			return result;
		}

		/// <summary>
		/// Translates an enum value to a String
		/// </summary>
		/// <param name="enumType">Enum Type</param>
		/// <param name="enumValue">Enum value</param>
		/// <returns></returns>
		public static string ToString(Type enumType, object enumValue)
		{
			string result = null;
			SortedList dictionary = SelectDictionary(enumType);

			if (dictionary != null)
			{
				// IndexOfValue is a linear search using Equals, so enumValue must be a boxed value
				// of enumType itself. A boxed int with the same number does not match and gives
				// -1. For example, Protocol.AHESP is found and yields "AH&ESP".
				int enumIndex = dictionary.IndexOfValue(enumValue);

				try
				{
					// GetKey(-1) throws ArgumentOutOfRangeException, which is caught below, so an
					// unmapped value becomes Unknown.
					result = (string)dictionary.GetKey(enumIndex);
				}
				catch (ArgumentOutOfRangeException)
				{
					//this occurs if enumIndex is -1 - meaning the enum value is not mapped
				}
			}
			else
			{
				// Enum types without a table use the member name, or the number for an undefined
				// value. enumValue must not be null on this path.
				result = enumValue.ToString();
			}

			if (result == null)
			{
				// Both routes give "Unknown" for unmatched values, so the caller never receives
				// null.
				result = FirewallEnum.unknown;
			}

			return result;
		}

		/// <summary>
		/// Matches by exact Type equality, so the order of the checks does not matter and each type
		/// maps to one table.
		/// </summary>
		private static SortedList SelectDictionary(Type enumType)
		{
			if (enumType.Equals(typeof(KeyExchangeAlgorithm)))
				return KeyExchangeAlgorithmDictionary;
			if (enumType.Equals(typeof(EncryptionAlgorithm)))
				return EncryptionAlgorithmDictionary;
			if (enumType.Equals(typeof(HashAlgorithm)))
				return HashAlgorithmDictionary;
			if (enumType.Equals(typeof(AHHashAlgorithm)))
				return AHHashAlgorithmDictionary;
			if (enumType.Equals(typeof(ESPHashAlgorithm)))
				return ESPHashAlgorithmDictionary;
			if (enumType.Equals(typeof(Protocol)))
				return ProtocolDictionary;

			return null;
		}

		/// <summary>
		/// Runs once, before the first use of Parse or ToString. Each SortedList uses a
		/// case-insensitive comparer with the invariant culture, so lookups do not change with the
		/// current culture. Add throws on a duplicate key, so within one table the keys must differ
		/// even when case is ignored.
		/// </summary>
		static FirewallEnum()
		{
			//Initialize KeyExchange Enums
			KeyExchangeAlgorithmDictionary = new SortedList(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));

			KeyExchangeAlgorithmDictionary.Add(FirewallEnum.dh1, KeyExchangeAlgorithm.DH1);
			KeyExchangeAlgorithmDictionary.Add(FirewallEnum.dh2, KeyExchangeAlgorithm.DH2);
			KeyExchangeAlgorithmDictionary.Add(FirewallEnum.dh2048, KeyExchangeAlgorithm.DH2048);
			KeyExchangeAlgorithmDictionary.Add(FirewallEnum.ecdh_256, KeyExchangeAlgorithm.ECDH256);
			KeyExchangeAlgorithmDictionary.Add(FirewallEnum.ecdh_384, KeyExchangeAlgorithm.ECDH384);
			// The SHA-256 and SHA-384 names also appear in the key exchange table, mapping to
			// KeyExchangeAlgorithm members of those names.
			KeyExchangeAlgorithmDictionary.Add(FirewallEnum.sha_256, KeyExchangeAlgorithm.SHA256);
			KeyExchangeAlgorithmDictionary.Add(FirewallEnum.sha_384, KeyExchangeAlgorithm.SHA384);

			//Initialize Encryption Enums
			EncryptionAlgorithmDictionary = new SortedList(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));

			EncryptionAlgorithmDictionary.Add(FirewallEnum.des, EncryptionAlgorithm.DES);
			EncryptionAlgorithmDictionary.Add(FirewallEnum.item3des, EncryptionAlgorithm.Item3DES);
			EncryptionAlgorithmDictionary.Add(FirewallEnum.aes_128, EncryptionAlgorithm.AES128);
			EncryptionAlgorithmDictionary.Add(FirewallEnum.aes_192, EncryptionAlgorithm.AES192);
			EncryptionAlgorithmDictionary.Add(FirewallEnum.aes_256, EncryptionAlgorithm.AES256);
			EncryptionAlgorithmDictionary.Add(FirewallEnum.aes_gcm_128, EncryptionAlgorithm.AESGCM128);
			EncryptionAlgorithmDictionary.Add(FirewallEnum.aes_gcm_192, EncryptionAlgorithm.AESGCM192);
			EncryptionAlgorithmDictionary.Add(FirewallEnum.aes_gcm_256, EncryptionAlgorithm.AESGCM256);

			//Initialize Hash Enums
			HashAlgorithmDictionary = new SortedList(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));

			// This table holds only MD5 and SHA1, so any other name parses to HashAlgorithm's
			// Unknown member.
			HashAlgorithmDictionary.Add(FirewallEnum.md5, HashAlgorithm.MD5);
			HashAlgorithmDictionary.Add(FirewallEnum.sha_1, HashAlgorithm.SHA1);

			//Initialize Protocol Enums
			ProtocolDictionary = new SortedList(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));

			ProtocolDictionary.Add(FirewallEnum.ah, Protocol.AH);
			ProtocolDictionary.Add(FirewallEnum.esp, Protocol.ESP);
			ProtocolDictionary.Add(FirewallEnum.ahesp, Protocol.AHESP);

			//Initialize AH Hash Enums
			AHHashAlgorithmDictionary = new SortedList(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));

			AHHashAlgorithmDictionary.Add(FirewallEnum.md5, AHHashAlgorithm.MD5);
			AHHashAlgorithmDictionary.Add(FirewallEnum.sha_1, AHHashAlgorithm.SHA1);
			AHHashAlgorithmDictionary.Add(FirewallEnum.sha_256, AHHashAlgorithm.SHA256);
			AHHashAlgorithmDictionary.Add(FirewallEnum.aes_gmac_128, AHHashAlgorithm.AESGMAC128);
			AHHashAlgorithmDictionary.Add(FirewallEnum.aes_gmac_192, AHHashAlgorithm.AESGMAC192);
			AHHashAlgorithmDictionary.Add(FirewallEnum.aes_gmac_256, AHHashAlgorithm.AESGMAC256);

			//Initialize ESP Hash Enums
			ESPHashAlgorithmDictionary = new SortedList(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));

			ESPHashAlgorithmDictionary.Add(FirewallEnum.md5, ESPHashAlgorithm.MD5);
			ESPHashAlgorithmDictionary.Add(FirewallEnum.sha_1, ESPHashAlgorithm.SHA1);
			ESPHashAlgorithmDictionary.Add(FirewallEnum.sha_256, ESPHashAlgorithm.SHA256);
			ESPHashAlgorithmDictionary.Add(FirewallEnum.aes_gmac_128, ESPHashAlgorithm.AESGMAC128);
			ESPHashAlgorithmDictionary.Add(FirewallEnum.aes_gmac_192, ESPHashAlgorithm.AESGMAC192);
			ESPHashAlgorithmDictionary.Add(FirewallEnum.aes_gmac_256, ESPHashAlgorithm.AESGMAC256);
			// The AES-GCM names are in the ESP table but not the AH table, so parsing
			// "AES-GCM-128" as AHHashAlgorithm gives Unknown.
			ESPHashAlgorithmDictionary.Add(FirewallEnum.aes_gcm_128, ESPHashAlgorithm.AESGCM128);
			ESPHashAlgorithmDictionary.Add(FirewallEnum.aes_gcm_192, ESPHashAlgorithm.AESGCM192);
			ESPHashAlgorithmDictionary.Add(FirewallEnum.aes_gcm_256, ESPHashAlgorithm.AESGCM256);
		}

		/// <summary>
		/// The private constructor prevents instances; every member is static.
		/// </summary>
		private FirewallEnum()
		{
		}
	}
}
