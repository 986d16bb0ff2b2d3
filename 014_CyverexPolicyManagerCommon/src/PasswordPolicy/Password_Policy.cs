/*
 * Defines the XML shape of a password policy as a tree of settings classes under the
 * PasswordPolicy root, and converts that tree to and from XML text. GetDefault builds a starting
 * policy in code, FromXml reads one back from a string, and ToXml writes one out, stamping a
 * Version when none is set. FromXml and ToXml share one static XmlSerializer, so both directions
 * use the element and attribute names given on each property.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.PasswordPolicy
{
    /// <summary>
    /// One requirement that recurs across the policy; each of its values is written as an XML
    /// attribute on whatever element holds it, such as MustNumbers.
    /// </summary>
    [Serializable]
    public class MustContainRule
    {
        [XmlAttribute("Enable")]
        public bool Enable { get; set; }

        [XmlAttribute("Minimum")]
        public int Minimum { get; set; }

        [XmlAttribute("Maximum")]
        public int Maximum { get; set; }
        [XmlAttribute("Position")]
        public int Position { get; set; }
    }

    /// <summary>
    /// Written as the LengthAlphaNumericSettings element: scalar settings become attributes and the
    /// four MustContainRule members become child elements.
    /// </summary>
    [Serializable]
    public class LengthAlphaNumeric
    {
        [XmlAttribute("MinLength")]
        public int MinLength { get; set; }
        [XmlAttribute("MaxLength")]
        public int MaxLength { get; set; }
        [XmlAttribute("DoNotAllowNumbers")]
        public bool DoNotAllowNumbers { get; set; }
        [XmlAttribute("AlphabeticalOptions")]
        public AlphabeticalOptionsEnum AlphabeticalOptions { get; set; }
        [XmlElement("MustCharacters")]
        public MustContainRule MustCharacters { get; set; }
        [XmlElement("MustUppercaseCharacters")]
        public MustContainRule MustUppercaseCharacters { get; set; }
        [XmlElement("MustLowercaseCharacters")]
        public MustContainRule MustLowercaseCharacters { get; set; }

        [XmlElement("MustNumbers")]
        public MustContainRule MustNumbers { get; set; }

        [XmlAttribute("DoNotAllowNumbersAtTheBegining")]
        public bool DoNotAllowNumbersAtTheBegining { get; set; }
        [XmlAttribute("DoNotAllowNumbersAtTheEnd")]
        public bool DoNotAllowNumbersAtTheEnd { get; set; }
    }

    /// <summary>
    /// Written as the SpecialCharactersSettings element; MustSymbols is its only child element and
    /// every other value is an attribute.
    /// </summary>
    [Serializable]
    public class SpecialCharacters
    {
        [XmlAttribute("DoNotAllowSpecialChars")]
        public bool DoNotAllowSpecialChars { get; set; }
        [XmlAttribute("DoNotAllowAtBegining")]
        public bool DoNotAllowAtBegining { get; set; }
        [XmlAttribute("DoNotAllowAtEnd")]
        public bool DoNotAllowAtEnd { get; set; }

        [XmlElement("MustNumbers")]
        public MustContainRule MustSymbols { get; set; }

        [XmlAttribute("UseSpecialSymbolsSet")]
        public bool UseSpecialSymbolsSet { get; set; }

        [XmlAttribute("SpecialSymbolsSet")]
        public string SpecialSymbolsSet { get; set; }
    }

    /// <summary>
    /// Each switch is paired with a count or length; DictionaryWords is the only value written as a
    /// child element rather than an attribute.
    /// </summary>
    [Serializable]
    public class Patterns
    {

        [XmlAttribute("DoNotAllowUserId")]
        public bool DoNotAllowUserId { get; set; }

        [XmlAttribute("MaxLengthUserId")]
        public int MaxLengthUserId { get; set; }

        [XmlAttribute("DoNotAllowFullName")]
        public bool DoNotAllowFullName { get; set; }

        [XmlAttribute("DoNotAllowRepeatingChars")]
        public bool DoNotAllowRepeatingChars { get; set; }

        [XmlAttribute("CountRepeatingChars")]
        public int CountRepeatingChars { get; set; }

        [XmlAttribute("DoNotAllowRepeatingPattern")]
        public bool DoNotAllowRepeatingPattern { get; set; }

        [XmlAttribute("CountRepeatingPattern")]
        public int CountRepeatingPattern { get; set; }

        [XmlAttribute("DoNotAllowRepeatingSequences")]
        public bool DoNotAllowRepeatingSequences { get; set; }

        [XmlAttribute("CountRepeatingSequences")]
        public int CountRepeatingSequences { get; set; }

        [XmlAttribute("DoNotAllowPalindromes")]
        public bool DoNotAllowRepeatingPalindromes { get; set; }
        [XmlAttribute("DoNotAllowDictionaryWords")]
        public bool DoNotAllowDictionaryWords { get; set; }
        [XmlElement("DictionaryWords")]
        public string DictionaryWords { get; set; }

        [XmlAttribute("ExcludeSimilarCharacters")]
        public bool ExcludeSimilarCharacters { get; set; }
    }

    /// <summary>
    /// Each Enable flag sits beside the number it governs, so a number can be stored while its flag
    /// is off, as GetDefault does.
    /// </summary>
    [Serializable]
    public class PasswordHistory
    {
        [XmlAttribute("EnablePasswordAge")]
        public bool EnablePasswordAge { get; set; }

        [XmlAttribute("PasswordAgeDays")]
        public int PasswordAgeDays { get; set; }

        [XmlAttribute("EnableNumberRemembered")]
        public bool EnableNumberRemembered { get; set; }

        [XmlAttribute("NumberRemembered")]
        public int NumberRemembered { get; set; }
    }

    /// <summary>
    /// The XmlRoot name fixes the outer element as PasswordPolicy, and the four settings objects
    /// become its child elements.
    /// </summary>
    [XmlRootAttribute("PasswordPolicy")]
    public class PasswordPolicy
    {
        /// <summary>
        /// Built once for the type and shared by FromXml and ToXml, so the attribute-to-XML mapping
        /// is not rebuilt on each call.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(PasswordPolicy));

        /// <summary>
        /// Gets the default password policy
        /// </summary>
        /// <returns>Password policy object</returns>
        public static PasswordPolicy GetDefault()
        {
            // Every MustContainRule starts disabled but with Minimum 1, so turning Enable on gives
            // a usable minimum without setting more fields. Members not named here keep C#
            // defaults: Version, SpecialSymbolsSet and DictionaryWords stay null, the unset
            // switches stay false, and ToXml fills Version later.
            var passwordPolicy = new PasswordPolicy()
            {
                Enabled = true,
                LengthAlphaNumericSettings = new LengthAlphaNumeric()
                {
                    MinLength = 8,
                    MaxLength = 0,
                    AlphabeticalOptions = AlphabeticalOptionsEnum.AllowAnyAlphaCharacter,
                    MustCharacters = new MustContainRule { Enable = false, Minimum = 1, Maximum = 0, Position = 0 },
                    MustLowercaseCharacters = new MustContainRule { Enable = false, Minimum = 1, Maximum = 0, Position = 0 },
                    MustNumbers = new MustContainRule { Enable = false, Minimum = 1, Maximum = 0, Position = 0 },
                    MustUppercaseCharacters = new MustContainRule { Enable = false, Minimum = 1, Maximum = 0, Position = 0 }
                },
                PasswordHistorySettings = new PasswordHistory
                {
                    EnableNumberRemembered = false,
                    EnablePasswordAge = false,
                    PasswordAgeDays = 15,
                    NumberRemembered = 5
                },
                PatternsSettings = new Patterns
                {
                    MaxLengthUserId = 5,
                    CountRepeatingChars = 1,
                    CountRepeatingPattern = 1,
                    CountRepeatingSequences = 1
                },
                SpecialCharactersSettings = new SpecialCharacters
                {
                    MustSymbols = new MustContainRule { Enable = false, Minimum = 1, Maximum = 0, Position = 0 }
                }
            };
            return passwordPolicy;
        }

        /// <summary>
        /// Left empty by GetDefault; ToXml fills it from the running assembly's product version
        /// when it is null or whitespace.
        /// </summary>
        [XmlAttribute("Version")]
        public string Version { get; set; }

        [XmlAttribute("Enabled")]
        public bool Enabled { get; set; }

        [XmlElement("LengthAlphaNumericSettings")]
        public LengthAlphaNumeric LengthAlphaNumericSettings { get; set; }

        [XmlElement("SpecialCharactersSettings")]
        public SpecialCharacters SpecialCharactersSettings { get; set; }

        [XmlElement("PatternsSettings")]
        public Patterns PatternsSettings { get; set; }

        [XmlElement("PasswordHistorySettings")]
        public PasswordHistory PasswordHistorySettings { get; set; }

        /// <summary>
        /// Deserializes an input string to a PasswordPolicy object.
        /// </summary>
        /// <param name="strXml">XML string</param>
        /// <returns>Password policy object</returns>
        public static PasswordPolicy FromXml(string strXml)
        {
            // A null strXml makes StringReader throw ArgumentNullException before parsing starts;
            // the using block disposes the reader whether Deserialize returns or throws.
            using (var reader = new System.Xml.XmlTextReader(new StringReader(strXml)))
            {
                // With no resolver the reader does not fetch external resources, such as DTDs or
                // entities, named by the incoming XML.
                reader.XmlResolver = null;
                // Malformed XML or a different root element makes Deserialize throw
                // InvalidOperationException.
                return _serializer.Deserialize(reader) as PasswordPolicy;
            }
        }

        /// <summary>
        /// Serializes the password policy to an XML string.
        /// </summary>
        /// <returns>XML string</returns>
        public string ToXml()
        {
            if (string.IsNullOrWhiteSpace(this.Version))
            {
                // This assigns to the object itself, so calling ToXml also leaves Version set on
                // the policy for later callers.
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                this.Version = fileVersion.ProductVersion;
            }

            StringBuilder sb = new StringBuilder();
            // The declaration is written by hand and the writer omits its own, so the output
            // carries a single declaration.
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");

            var settings = new System.Xml.XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = Encoding.Unicode;
            settings.OmitXmlDeclaration = true;

            // Disposing the writer flushes the serialized XML into sb, so the text is complete
            // only after the using block ends.
            using (var writer = System.Xml.XmlWriter.Create(sb, settings))
            {
                _serializer.Serialize(writer, this);
            }

            return sb.ToString();
        }
    }
}
