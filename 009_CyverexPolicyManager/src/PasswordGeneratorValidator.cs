using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Cyverex.PolicyManager.Common.PasswordPolicy;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Checks a password against a stored password policy (PasswordPolicy XML) and generates passwords that meet it;
    /// the service's password helpers (IsPasswordPolicyEnabled, ValidatePassword, GeneratePassword) use it.
    /// The repetition counts of the patterns settings are the repeats allowed: "aa" is one repeat of a character,
    /// "abc" two steps of a sequence, "abab" one repeat of a pattern.
    /// </summary>
    public class PasswordGeneratorValidator
    {
        private const string Lower = "abcdefghijklmnopqrstuvwxyz";
        private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        // no quotes or dollar signs, as the service's plain generator leaves none, so the password fits in script strings
        private const string DefaultSymbols = "!#%&()*+,-./:;<=>?@[]^_{|}~";
        private const string SimilarCharacters = "0Oo1lI|";
        private const int DefaultLength = 10;
        private const int GenerateAttempts = 1000;

        private readonly PasswordPolicy _policy;

        public PasswordGeneratorValidator(string policyxml)
        {
            _policy = string.IsNullOrWhiteSpace(policyxml) ? null : PasswordPolicy.FromXml(policyxml);
        }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string UserId { get; set; }

        public bool IsPolicyEnabled()
        {
            return _policy != null && _policy.Enabled;
        }

        /// <summary>The rules the password breaks, one message each; empty when it meets the policy or no policy is enabled.</summary>
        public List<string> Validate(string pwd)
        {
            var errors = new List<string>();
            if (!IsPolicyEnabled())
            {
                return errors;
            }
            pwd = pwd ?? string.Empty;

            var len = _policy.LengthAlphaNumericSettings;
            if (len != null)
            {
                if (len.MinLength > 0 && pwd.Length < len.MinLength)
                    errors.Add($"The password must be at least {len.MinLength} characters long.");
                if (len.MaxLength > 0 && pwd.Length > len.MaxLength)
                    errors.Add($"The password must be at most {len.MaxLength} characters long.");
                if (len.DoNotAllowNumbers && pwd.Any(char.IsDigit))
                    errors.Add("The password must not contain numbers.");
                if (len.DoNotAllowNumbersAtTheBegining && pwd.Length > 0 && char.IsDigit(pwd[0]))
                    errors.Add("The password must not begin with a number.");
                if (len.DoNotAllowNumbersAtTheEnd && pwd.Length > 0 && char.IsDigit(pwd[pwd.Length - 1]))
                    errors.Add("The password must not end with a number.");
                switch (len.AlphabeticalOptions)
                {
                    case AlphabeticalOptionsEnum.ForceMixedCase:
                        if (!pwd.Any(char.IsUpper) || !pwd.Any(char.IsLower))
                            errors.Add("The password must contain both uppercase and lowercase letters.");
                        break;
                    case AlphabeticalOptionsEnum.LowerNotAllowed:
                        if (pwd.Any(char.IsLower))
                            errors.Add("The password must not contain lowercase letters.");
                        break;
                    case AlphabeticalOptionsEnum.UpperNotAllowed:
                        if (pwd.Any(char.IsUpper))
                            errors.Add("The password must not contain uppercase letters.");
                        break;
                    case AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter:
                        if (pwd.Any(char.IsLetter))
                            errors.Add("The password must not contain letters.");
                        break;
                }
                CheckCount(errors, len.MustCharacters, pwd.Count(char.IsLetter), "letters");
                CheckCount(errors, len.MustUppercaseCharacters, pwd.Count(char.IsUpper), "uppercase letters");
                CheckCount(errors, len.MustLowercaseCharacters, pwd.Count(char.IsLower), "lowercase letters");
                CheckCount(errors, len.MustNumbers, pwd.Count(char.IsDigit), "numbers");
            }

            var special = _policy.SpecialCharactersSettings;
            if (special != null)
            {
                int symbols = pwd.Count(IsSymbol);
                if (special.DoNotAllowSpecialChars && symbols > 0)
                    errors.Add("The password must not contain special characters.");
                if (special.DoNotAllowAtBegining && pwd.Length > 0 && IsSymbol(pwd[0]))
                    errors.Add("The password must not begin with a special character.");
                if (special.DoNotAllowAtEnd && pwd.Length > 0 && IsSymbol(pwd[pwd.Length - 1]))
                    errors.Add("The password must not end with a special character.");
                if (special.UseSpecialSymbolsSet && pwd.Any(c => IsSymbol(c) && (special.SpecialSymbolsSet ?? string.Empty).IndexOf(c) < 0))
                    errors.Add($"The password may contain only these special characters: {special.SpecialSymbolsSet}");
                CheckCount(errors, special.MustSymbols, symbols, "special characters");
            }

            var patterns = _policy.PatternsSettings;
            if (patterns != null)
            {
                string lower = pwd.ToLowerInvariant();
                if (patterns.DoNotAllowUserId && ContainsPartOf(lower, UserId, patterns.MaxLengthUserId))
                    errors.Add("The password must not contain the user ID.");
                if (patterns.DoNotAllowFullName && (ContainsPartOf(lower, FirstName, 0) || ContainsPartOf(lower, LastName, 0)))
                    errors.Add("The password must not contain the user's name.");
                if (patterns.DoNotAllowRepeatingChars && LongestRun(pwd, (a, b) => a == b) - 1 > patterns.CountRepeatingChars)
                    errors.Add($"The password must not repeat a character more than {patterns.CountRepeatingChars} time(s) in a row.");
                if (patterns.DoNotAllowRepeatingSequences && LongestRun(lower, (a, b) => b == a + 1) - 1 > patterns.CountRepeatingSequences
                    || patterns.DoNotAllowRepeatingSequences && LongestRun(lower, (a, b) => b == a - 1) - 1 > patterns.CountRepeatingSequences)
                    errors.Add("The password must not contain sequences of characters such as abc or 321.");
                if (patterns.DoNotAllowRepeatingPattern && MostPatternRepeats(lower) > patterns.CountRepeatingPattern)
                    errors.Add($"The password must not repeat a pattern more than {patterns.CountRepeatingPattern} time(s) in a row.");
                if (patterns.DoNotAllowRepeatingPalindromes && lower.Length > 1 && lower.SequenceEqual(lower.Reverse()))
                    errors.Add("The password must not be a palindrome.");
                if (patterns.DoNotAllowDictionaryWords && DictionaryWords(patterns).Any(w => lower.Contains(w)))
                    errors.Add("The password must not contain dictionary words.");
            }
            return errors;
        }

        /// <summary>A password of cryptographically random characters that meets the policy.</summary>
        public string Generate()
        {
            var len = _policy?.LengthAlphaNumericSettings ?? new LengthAlphaNumeric();
            var special = _policy?.SpecialCharactersSettings ?? new SpecialCharacters();
            bool excludeSimilar = _policy?.PatternsSettings?.ExcludeSimilarCharacters == true;

            string lower = len.AlphabeticalOptions == AlphabeticalOptionsEnum.LowerNotAllowed
                || len.AlphabeticalOptions == AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter ? string.Empty : Lower;
            string upper = len.AlphabeticalOptions == AlphabeticalOptionsEnum.UpperNotAllowed
                || len.AlphabeticalOptions == AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter ? string.Empty : Upper;
            string digits = len.DoNotAllowNumbers ? string.Empty : Digits;
            string symbols = special.DoNotAllowSpecialChars ? string.Empty
                : special.UseSpecialSymbolsSet ? (special.SpecialSymbolsSet ?? string.Empty) : DefaultSymbols;
            if (excludeSimilar)
            {
                lower = Strip(lower); upper = Strip(upper); digits = Strip(digits); symbols = Strip(symbols);
            }

            // the required characters of each class first (their minimums), then any allowed character
            var required = new List<string>();
            AddRequired(required, len.MustUppercaseCharacters, upper);
            AddRequired(required, len.MustLowercaseCharacters, lower);
            if (len.AlphabeticalOptions == AlphabeticalOptionsEnum.ForceMixedCase)
            {
                required.Add(upper);
                required.Add(lower);
            }
            AddRequired(required, len.MustCharacters, lower + upper);
            AddRequired(required, len.MustNumbers, digits);
            AddRequired(required, special.MustSymbols, symbols);
            string all = lower + upper + digits + symbols;
            if (all.Length == 0 || required.Any(r => r.Length == 0))
            {
                throw new InvalidOperationException("The password policy allows no password.");
            }

            int length = Math.Max(len.MinLength > 0 ? len.MinLength : DefaultLength, required.Count);
            if (len.MaxLength > 0 && length > len.MaxLength)
            {
                length = Math.Max(len.MaxLength, required.Count);
            }

            using (var rng = new RNGCryptoServiceProvider())
            {
                for (int attempt = 0; attempt < GenerateAttempts; attempt++)
                {
                    var chars = required.Select(pool => Pick(rng, pool)).ToList();
                    while (chars.Count < length)
                    {
                        chars.Add(Pick(rng, all));
                    }
                    // shuffle (Fisher-Yates), so the required characters stand anywhere
                    for (int i = chars.Count - 1; i > 0; i--)
                    {
                        int j = Next(rng, i + 1);
                        var t = chars[i]; chars[i] = chars[j]; chars[j] = t;
                    }
                    string pwd = new string(chars.ToArray());
                    if (Validate(pwd).Count == 0)
                    {
                        return pwd;
                    }
                }
            }
            throw new InvalidOperationException("No password that meets the password policy could be generated.");
        }

        private static bool IsSymbol(char c)
        {
            return !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c);
        }

        private static void CheckCount(List<string> errors, MustContainRule rule, int count, string what)
        {
            if (rule == null || !rule.Enable)
                return;
            if (count < rule.Minimum)
                errors.Add($"The password must contain at least {rule.Minimum} {what}.");
            if (rule.Maximum > 0 && count > rule.Maximum)
                errors.Add($"The password must contain at most {rule.Maximum} {what}.");
        }

        private static void AddRequired(List<string> required, MustContainRule rule, string pool)
        {
            if (rule != null && rule.Enable)
            {
                required.AddRange(Enumerable.Repeat(pool, Math.Max(rule.Minimum, 0)));
            }
        }

        /// <summary>Whether the password holds the value, or with maxPart above 0 any maxPart characters of it in a row.</summary>
        private static bool ContainsPartOf(string lowerPwd, string value, int maxPart)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            value = value.ToLowerInvariant();
            int part = maxPart > 0 && maxPart < value.Length ? maxPart : value.Length;
            for (int i = 0; i + part <= value.Length; i++)
            {
                if (lowerPwd.Contains(value.Substring(i, part)))
                    return true;
            }
            return false;
        }

        private static int LongestRun(string s, Func<char, char, bool> follows)
        {
            int longest = s.Length > 0 ? 1 : 0, run = 1;
            for (int i = 1; i < s.Length; i++)
            {
                run = follows(s[i - 1], s[i]) ? run + 1 : 1;
                longest = Math.Max(longest, run);
            }
            return longest;
        }

        /// <summary>The most times a pattern of two or more characters follows itself straight away ("ababab": 2).</summary>
        private static int MostPatternRepeats(string s)
        {
            int most = 0;
            for (int size = 2; size * 2 <= s.Length; size++)
            {
                for (int start = 0; start + size * 2 <= s.Length; start++)
                {
                    int repeats = 0;
                    while (start + size * (repeats + 2) <= s.Length
                        && string.CompareOrdinal(s, start, s, start + size * (repeats + 1), size) == 0)
                    {
                        repeats++;
                    }
                    most = Math.Max(most, repeats);
                }
            }
            return most;
        }

        private static IEnumerable<string> DictionaryWords(Patterns patterns)
        {
            return (patterns.DictionaryWords ?? string.Empty)
                .Split(new[] { '\r', '\n', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.ToLowerInvariant());
        }

        private static string Strip(string pool)
        {
            return new string(pool.Where(c => SimilarCharacters.IndexOf(c) < 0).ToArray());
        }

        private static char Pick(RandomNumberGenerator rng, string pool)
        {
            return pool[Next(rng, pool.Length)];
        }

        /// <summary>A uniform random number in [0, max), without modulo bias.</summary>
        private static int Next(RandomNumberGenerator rng, int max)
        {
            var bytes = new byte[4];
            uint limit = uint.MaxValue - uint.MaxValue % (uint)max;
            uint value;
            do
            {
                rng.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= limit);
            return (int)(value % (uint)max);
        }
    }
}
