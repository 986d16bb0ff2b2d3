/*
 * Generates random passwords from up to four character classes and checks whether a string fits
 * the default pattern. GetCharacterSets turns SymbolTypes flags into CharacterSet objects.
 * Generate reserves one position per set, fills the rest with randomly chosen sets, shuffles the
 * order and then draws one random character from each position's set. All randomness comes from
 * RandomNumberGenerator. CharacterSet builds its array of allowed characters once, from digits,
 * Latin letters in either case and punctuation, plus optional additions and exclusions.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Cyverex.ServiceManager.Common
{
    public class PasswordGenerator : IPasswordGenerator
    {
        public string Generate(SymbolTypes types, int passwordLength)
        {
            var charSets = GetCharacterSets(types);
            var symbolsBuilder = new List<CharacterSet>(charSets);

            // Example: with the four default sets and length 20, the list starts with one of each
            // set and 16 more sets are picked at random. When passwordLength is smaller than the
            // number of sets, only the first passwordLength positions after shuffling are used, so
            // some classes may be absent.
            for (int i = charSets.Count; i < passwordLength; i++)
            {
                // If the flags produce no set and passwordLength exceeds zero, GetInt32(0) throws
                // ArgumentOutOfRangeException.
                symbolsBuilder.Add(charSets[RandomNumberGenerator.GetInt32(charSets.Count)]);
            }

            // Shuffling spreads the guaranteed sets over random positions instead of leaving them
            // at the start.
            symbolsBuilder = Shuffle(symbolsBuilder);
            var password = new char[passwordLength];
            for (int i = 0; i < passwordLength; i++)
            {
                password[i] = symbolsBuilder[i].GetSymbol();
            }

            return new string(password);
        }

        public string GenerateDefault() => Generate(
                            SymbolTypes.Latin | SymbolTypes.Numbers | SymbolTypes.Special | SymbolTypes.UpperCase | SymbolTypes.LowerCase, 20);

        /// <summary>
        /// Checks if password satisfy default password conditions
        /// </summary>
        public bool IsDefaultGenerated(string password)
        {
            // Only the exact length of 20 and at least one character from each default class are
            // checked; other characters are not examined.
            if (string.IsNullOrEmpty(password) || password.Length != 20)
                return false;

            var charSets = GetCharacterSets(SymbolTypes.Latin | SymbolTypes.Numbers | SymbolTypes.Special | SymbolTypes.UpperCase | SymbolTypes.LowerCase);
            return charSets.All(s => password.Any(c => s.IsAllowed(c)));
        }

        /// <summary>
        /// A Latin flag alone implies upper case, so Latin | Numbers yields the upper-case letter
        /// set and the digit set.
        /// </summary>
        private static List<CharacterSet> GetCharacterSets(SymbolTypes types)
        {
            // Minimum must be lat
            if (types.HasFlag(SymbolTypes.Latin) && !types.HasFlag(SymbolTypes.UpperCase) && !types.HasFlag(SymbolTypes.LowerCase))
            {
                types = types | SymbolTypes.UpperCase;
            }

            var charSets = new List<CharacterSet>();
            // Each letter test needs both Latin and the case flag, so UpperCase or LowerCase
            // without Latin adds no letter set.
            if (types.HasFlag(SymbolTypes.Latin | SymbolTypes.UpperCase))
            {
                charSets.Add(new CharacterSet(SymbolTypes.Latin | SymbolTypes.UpperCase));
            }

            if (types.HasFlag(SymbolTypes.Latin | SymbolTypes.LowerCase))
            {
                charSets.Add(new CharacterSet(SymbolTypes.Latin | SymbolTypes.LowerCase));
            }

            if (types.HasFlag(SymbolTypes.Numbers))
            {
                charSets.Add(new CharacterSet(SymbolTypes.Numbers));
            }

            if (types.HasFlag(SymbolTypes.Special))
            {
                charSets.Add(new CharacterSet(SymbolTypes.Special));
            }

            return charSets;
        }

        /// <summary>
        /// Each round takes a random remaining index and removes it, which gives a uniformly random
        /// permutation; the input list is not modified.
        /// </summary>
        private static List<T> Shuffle<T>(List<T> listToShuffle)
        {
            var indexList = new List<int>(listToShuffle.Count);
            for (int i = 0; i < listToShuffle.Count; i++)
            {
                indexList.Add(i);
            }

            var shuffled = new List<T>(listToShuffle.Capacity);
            for (int i = 0; i < listToShuffle.Count; i++)
            {
                int indexOfElementWeTake = RandomNumberGenerator.GetInt32(indexList.Count);
                shuffled.Add(listToShuffle[indexList[indexOfElementWeTake]]);
                indexList.RemoveAt(indexOfElementWeTake);
            }

            return shuffled;
        }
    }

    public class CharacterSet
    {
        private const string AllowedNumbers = "0123456789";
        private const string LatinSymbols = "qwertyuiopasdfghjklzxcvbnm";
        private const string OtherSymbols = "()`~!@#$%^&*-+=|\\{}[]:;\"'<>,.?/";
        private readonly char[] allowedSymbols;

        /// <summary>
        /// Each flag is tested on its own, so Latin | LowerCase gives lower-case letters only, and
        /// Latin with neither case flag contributes no letters.
        /// </summary>
        public CharacterSet(SymbolTypes symbolsToUse) : this(
            useNumbers: (symbolsToUse & SymbolTypes.Numbers) == SymbolTypes.Numbers,
            useLatin: (symbolsToUse & SymbolTypes.Latin) == SymbolTypes.Latin,
            useSpecial: (symbolsToUse & SymbolTypes.Special) == SymbolTypes.Special,
            symbolsToExclude: null, symbolsAdditional: null,
            useLowerCase: (symbolsToUse & SymbolTypes.LowerCase) == SymbolTypes.LowerCase,
            useUpperCase: (symbolsToUse & SymbolTypes.UpperCase) == SymbolTypes.UpperCase)
        {

        }

        public CharacterSet(
            bool useNumbers, bool useLatin, bool useSpecial, IEnumerable<char> symbolsToExclude, IEnumerable<char> symbolsAdditional,
            bool useLowerCase, bool useUpperCase)
        {
            var allowedCharacters = new List<char>();

            if (useNumbers)
            {
                allowedCharacters.AddRange(AllowedNumbers.ToCharArray());
            }

            if (useLatin && useLowerCase)
            {
                allowedCharacters.AddRange(LatinSymbols.ToCharArray());
            }

            if (useLatin && useUpperCase)
            {
                allowedCharacters.AddRange(LatinSymbols.ToUpper().ToCharArray());
            }

            if (useSpecial)
            {
                allowedCharacters.AddRange(OtherSymbols.ToCharArray());
            }

            // Additions skip characters already present and exclusions run afterwards, so a
            // character in both lists ends up excluded.
            if (symbolsAdditional != null)
            {
                foreach (var symbol in symbolsAdditional)
                {
                    if (!allowedCharacters.Contains(symbol))
                    {
                        allowedCharacters.Add(symbol);
                    }
                }
            }

            if (symbolsToExclude != null)
            {
                foreach (var symbol in symbolsToExclude)
                {
                    if (allowedCharacters.Contains(symbol))
                    {
                        allowedCharacters.Remove(symbol);
                    }
                }
            }

            allowedSymbols = new char[allowedCharacters.Count];
            allowedCharacters.CopyTo(allowedSymbols);
        }

        public bool IsAllowed(char character)
        {
            return allowedSymbols.Contains(character);
        }

        /// <summary>
        /// Draws uniformly from the array; an empty set throws because GetInt32(0) is out of range.
        /// </summary>
        public char GetSymbol()
        {
            var index = RandomNumberGenerator.GetInt32(allowedSymbols.Length);
            return allowedSymbols[index];
        }
    }
}
