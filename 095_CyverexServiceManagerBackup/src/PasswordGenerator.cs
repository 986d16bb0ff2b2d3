/*
 * Builds random passwords from character groups chosen by SymbolTypes flags. Generate turns the
 * flags into one RandomSymbolGenerator per group and seeds a slot list with one slot per group. It
 * fills the remaining slots with randomly chosen groups, shuffles the slots, then asks each slot's
 * generator for one character. Each RandomSymbolGenerator holds its own fixed character set and
 * draws indexes into it from a cryptographic random source.
 */
using Cyverex.ServiceManager.Backup.Contracts;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.ServiceManager.Backup
{
    public class PasswordGenerator : IPasswordGenerator
    {
        public PasswordGenerator() { }

        public string Generate(SymbolTypes types, int passwordLength)
        {
            // Latin with no case flag defaults to uppercase; Upper or Lower without Latin produces
            // no letter group at all.
            if (types.HasFlag(SymbolTypes.Latin) && !types.HasFlag(SymbolTypes.Upper) && !types.HasFlag(SymbolTypes.Lower))
            {
                types |= SymbolTypes.Upper;
            }

            var generators = new List<RandomSymbolGenerator>();
            // HasFlag on a combined value needs both bits, so this fires only when Latin and Upper
            // are both set.
            if (types.HasFlag(SymbolTypes.Latin | SymbolTypes.Upper))
            {
                generators.Add(new RandomSymbolGenerator(SymbolTypes.Latin | SymbolTypes.Upper));
            }
            if (types.HasFlag(SymbolTypes.Latin | SymbolTypes.Lower))
            {
                generators.Add(new RandomSymbolGenerator(SymbolTypes.Latin | SymbolTypes.Lower));
            }
            if (types.HasFlag(SymbolTypes.Numbers))
            {
                generators.Add(new RandomSymbolGenerator(SymbolTypes.Numbers));
            }
            if (types.HasFlag(SymbolTypes.Special))
            {
                generators.Add(new RandomSymbolGenerator(SymbolTypes.Special));
            }

            var alphabet = new List<RandomSymbolGenerator>(generators);
            // Seeding with each group once makes every group appear at least once when
            // passwordLength is no smaller than the group count; e.g. Latin|Numbers with length 8
            // gives an uppercase slot and a digit slot plus 6 random picks. If no group was
            // selected and the length is positive, GetInt32(0) throws.
            for (int i = generators.Count; i < passwordLength; i++)
            {
                alphabet.Add(generators[RandomNumberGenerator.GetInt32(generators.Count)]);
            }
            alphabet = Shuffle(alphabet);
            var symbols = new char[passwordLength];
            // Only the first passwordLength slots are read, so a length shorter than the group
            // count leaves some groups out.
            for (int i = 0; i < passwordLength; i++)
            {
                symbols[i] = alphabet[i].GetSymbol();
            }

            return new string(symbols);
        }

        /// <summary>
        /// Picks a random remaining index each round and removes it, so every element lands in the
        /// result exactly once, in random order.
        /// </summary>
        static List<T> Shuffle<T>(List<T> listToShuffle)
        {
            var source = new List<int>(listToShuffle.Count);
            for (int i = 0; i < listToShuffle.Count; i++)
            {
                source.Add(i);
            }
            var result = new List<T>(listToShuffle.Capacity);
            for (int i = 0; i < listToShuffle.Count; i++)
            {
                var sourceIndex = RandomNumberGenerator.GetInt32(source.Count);
                result.Add(listToShuffle[source[sourceIndex]]);
                source.RemoveAt(sourceIndex);
            }

            return result;
        }
    }

    public class RandomSymbolGenerator
    {
        readonly RandomNumberGenerator generator = new RNGCryptoServiceProvider();

        readonly char[] allowedSymbols;

        const string latinSymbols = "qwertyuiopasdfghjklzxcvbnm";
        const string otherSymbols = "()`~!@#$%^&*-+=|\\{}[]:;\"'<>,.?/";

        /// <summary>
        /// Maps the flags onto the boolean constructor with no extra or excluded symbols; letters
        /// need Latin plus a case flag.
        /// </summary>
        public RandomSymbolGenerator(SymbolTypes symbolsToUse) : this(
            (symbolsToUse & SymbolTypes.Numbers) == SymbolTypes.Numbers,
            (symbolsToUse & SymbolTypes.Latin) == SymbolTypes.Latin,
            (symbolsToUse & SymbolTypes.Special) == SymbolTypes.Special,
            null,
            null,
            (symbolsToUse & SymbolTypes.Lower) == SymbolTypes.Lower,
            (symbolsToUse & SymbolTypes.Upper) == SymbolTypes.Upper)
        { }

        public RandomSymbolGenerator(bool useNumbers, bool useLatin, bool useSpecial, IEnumerable<char> symbolsToExclude, IEnumerable<char> symbolsAdditional, bool useLowerCase, bool useUpperCase)
        {
            var allAllowedSymbols = new List<char>();

            if (useNumbers)
            {
                allAllowedSymbols.AddRange("0123456789".ToCharArray());
            }

            if (useLatin && useLowerCase)
            {
                allAllowedSymbols.AddRange(latinSymbols.ToCharArray());
            }

            if (useLatin && useUpperCase)
            {
                allAllowedSymbols.AddRange(latinSymbols.ToUpper().ToCharArray());
            }

            if (useSpecial)
            {
                allAllowedSymbols.AddRange(otherSymbols.ToCharArray());
            }

            if (symbolsAdditional != null)
            {
                foreach (var symbol in symbolsAdditional)
                {
                    if (!allAllowedSymbols.Contains(symbol))
                    {
                        allAllowedSymbols.Add(symbol);
                    }
                }
            }

            // Exclusions run after additions, so a symbol that is both added and excluded ends up
            // excluded.
            if (symbolsToExclude != null)
            {
                foreach (var symbol in symbolsToExclude)
                {
                    if (allAllowedSymbols.Contains(symbol))
                    {
                        allAllowedSymbols.Remove(symbol);
                    }
                }
            }

            allowedSymbols = new char[allAllowedSymbols.Count];
            allAllowedSymbols.CopyTo(allowedSymbols);
        }

        public char GetSymbol()
        {
            var bytes = new byte[1];
            generator.GetBytes(bytes);
            // One random byte modulo the set size picks the index; e.g. byte 200 over the 26
            // uppercase letters gives 18, which is 'L'. An empty set makes this a division by
            // zero.
            var charIndex = (byte)(bytes[0] % allowedSymbols.Length);

            return allowedSymbols[charIndex];
        }

        public char[] GetCharArray(int length)
        {
            var result = new char[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = GetSymbol();
            }

            return result;
        }
    }
}
