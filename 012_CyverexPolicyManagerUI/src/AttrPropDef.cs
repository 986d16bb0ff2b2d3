/*
 * Wraps one AttributePolicyInfo as a selectable list row. It holds IsSelected, IsReadOnly and
 * IsHidden flags, and IsReadOnly and IsHidden are seeded from the record's AttributeSecurity. It
 * also exposes Policy, a read-only text summary of the record's PolicyDetails, rebuilt on every
 * get by collecting labelled fragments and joining them with " | ". The costly fragments come from
 * XML: the custom password policy, the generation rule and the alternate generation policy. These
 * are cached in a static dictionary keyed by the raw XML text, so every instance shares them.
 * Setting IsReadOnly or IsHidden calls the PropStateChanged callback, while setting IsSelected
 * goes through the base Notify.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.PasswordPolicy;
using Cyverex.PolicyManager.Common.Policies;
using Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Row model for one attribute policy. The flag fields are copied from the data once and then
    /// change on their own; writing IsReadOnly or IsHidden never writes back into the wrapped
    /// AttributePolicyInfo.
    /// </summary>
    public class AttrPropDef : VMBase
    {
        /// <summary>
        /// The wrapped record. It may be null, in which case Policy returns an empty string.
        /// </summary>
        private AttributePolicyInfo _data;
        private bool _isSelected;
        /// <summary>
        /// Seeded from AttributeSecurity.IsReadOnly in the constructor or SetData, and afterwards
        /// changed only through the IsReadOnly setter.
        /// </summary>
        private bool _isReadOnly;
        /// <summary>
        /// Seeded from AttributeSecurity.IsHidden in the constructor or SetData, and afterwards
        /// changed only through the IsHidden setter.
        /// </summary>
        private bool _isHidden;

        /// <summary>
        /// Callback that receives this instance whenever IsReadOnly or IsHidden is assigned. When
        /// it is null, Changed does nothing.
        /// </summary>
        public PropStateChangedEvent PropStateChanged { get; set; }

        /// <summary>
        /// Returns the same reference that the constructor or SetData stored, so changes made
        /// through it are seen by Policy on its next read.
        /// </summary>
        public AttributePolicyInfo GetData()
        {
            return _data;
        }

        /// <summary>
        /// Replaces the wrapped record and reloads the flags. It calls neither Changed nor Notify,
        /// so listeners are not told of the new values.
        /// </summary>
        public void SetData(AttributePolicyInfo data)
        {
            _data = data;
            // A null record resets both flags to false. The record itself is still stored as null,
            // so Policy then returns an empty string.
            if (data == null)
            {
                _isReadOnly = false;
                _isHidden = false;
                return;
            }
            // When AttributeSecurity is null, both flags keep whatever values they held before
            // this call.
            if (data.AttributeSecurity != null)
            {
                _isHidden = data.AttributeSecurity.IsHidden;
                _isReadOnly = data.AttributeSecurity.IsReadOnly;
            }
        }

        /// <summary>
        /// Selection state of the row. The setter notifies on every assignment, even when the value
        /// is the same.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                Notify(() => IsSelected);
            }
        }

        /// <summary>
        /// Seeds the flags the same way SetData does. With null data, or data without
        /// AttributeSecurity, both flags stay at their default of false.
        /// </summary>
        public AttrPropDef(AttributePolicyInfo data)
        {
            _data = data;
            if (_data != null)
            {
                if (_data.AttributeSecurity != null)
                {
                    _isHidden = _data.AttributeSecurity.IsHidden;
                    _isReadOnly = _data.AttributeSecurity.IsReadOnly;
                }
            }
            Notify(() => Policy);
        }

        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Built fresh on each read from the current PolicyDetails. For example, IsRequired true,
        /// MinValue 1 and Mask "###" give "Required | Min: 1 | Mask: '###'".
        /// </summary>
        public string Policy
        {
            get
            {
                if (_data != null)
                {
                    if (_data.PolicyDetails != null)
                    {
                        // Fragments are added in a fixed order: custom password policy, Required,
                        // Read-only, Hidden, Min, Max, Default, Possible, Mask, Generation,
                        // alternate-name conflict, Override.
                        List<string> definitions = new List<string>();

                        if (!string.IsNullOrWhiteSpace(_data.PolicyDetails.CustomPolicy))
                        {
                            // A cache hit skips the XML parse. A cached blank value, left by a
                            // failed parse, adds nothing.
                            if (_passwordDefinitions.ContainsKey(_data.PolicyDetails.CustomPolicy))
                            {
                                string pd = _passwordDefinitions[_data.PolicyDetails.CustomPolicy];
                                if (!string.IsNullOrWhiteSpace(pd))
                                {
                                    definitions.Add(pd);
                                }
                            }
                            else
                            {
                                string cp = string.Empty;
                                try
                                {
                                    // The header is always the first line of the text. If the
                                    // policy is not Enabled, the result is only this header, which
                                    // is still non-blank and so is still shown.
                                    StringBuilder passwordDefinition = new StringBuilder("Password complexity requirements:\r\n");
                                    PasswordPolicy policy = PasswordPolicy.FromXml(_data.PolicyDetails.CustomPolicy);

                                    if (policy.Enabled)
                                    {
                                        if (policy.LengthAlphaNumericSettings != null)
                                        {
                                            // A Maximum below 1 means no upper bound is printed.
                                            // For example, MinLength 8 with MaxLength 0 gives " ●
                                            // Minimum length: 8.", while MaxLength 16 gives " ●
                                            // Minimum length: 8 | Maximum length: 16.".
                                            passwordDefinition.AppendLine(policy.LengthAlphaNumericSettings.MaxLength >= 1 ?
                                                $" ● Minimum length: {policy.LengthAlphaNumericSettings.MinLength} | Maximum length: {policy.LengthAlphaNumericSettings.MaxLength}." :
                                                $" ● Minimum length: {policy.LengthAlphaNumericSettings.MinLength}.");
                                            // At most one of these four restriction lines is
                                            // written. Any other AlphabeticalOptions value adds no
                                            // line.
                                            AlphabeticalOptionsEnum alpha = policy.LengthAlphaNumericSettings.AlphabeticalOptions;
                                            if (alpha == AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter)
                                                passwordDefinition.AppendLine(" ● Do not allow Alphabetic characters.");
                                            else if (alpha == AlphabeticalOptionsEnum.ForceMixedCase)
                                                passwordDefinition.AppendLine(" ● Alphabetic characters must include lowercase and uppercase.");
                                            else if (alpha == AlphabeticalOptionsEnum.LowerNotAllowed)
                                                passwordDefinition.AppendLine(" ● Do not allow Lowercase.");
                                            else if (alpha == AlphabeticalOptionsEnum.UpperNotAllowed)
                                                passwordDefinition.AppendLine(" ● Do not allow Uppercase.");

                                            var alphaMustCharacters = policy.LengthAlphaNumericSettings.MustCharacters;
                                            // The alphabetic requirement is left out when all
                                            // alphabetic characters are banned, so the text never
                                            // both requires and forbids letters.
                                            if (alphaMustCharacters != null && alphaMustCharacters.Enable && alpha != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter)
                                            {
                                                passwordDefinition.AppendLine(alphaMustCharacters.Maximum >= 1 ?
                                                $" ● Require alphabetic characters Minimum: {alphaMustCharacters.Minimum} | Maximum : {alphaMustCharacters.Maximum}." :
                                                $" ● Require alphabetic characters Minimum: {alphaMustCharacters.Minimum}.");
                                            }

                                            var alphaUpperCharacters = policy.LengthAlphaNumericSettings.MustUppercaseCharacters;
                                            // The uppercase requirement is left out when uppercase
                                            // letters, or all letters, are banned.
                                            if (alphaUpperCharacters != null && alphaUpperCharacters.Enable && alpha != AlphabeticalOptionsEnum.UpperNotAllowed && alpha != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter)
                                            {
                                                passwordDefinition.AppendLine(alphaUpperCharacters.Maximum >= 1 ?
                                               $" ● Require Uppercase alphabetic characters Minimum: {alphaUpperCharacters.Minimum} | Maximum : {alphaUpperCharacters.Maximum}." :
                                               $" ● Require Uppercase alphabetic characters Minimum: {alphaUpperCharacters.Minimum}.");
                                            }

                                            var alphaLowerCharacters = policy.LengthAlphaNumericSettings.MustLowercaseCharacters;
                                            // The lowercase requirement is left out when lowercase
                                            // letters, or all letters, are banned.
                                            if (alphaLowerCharacters != null && alphaLowerCharacters.Enable && alpha != AlphabeticalOptionsEnum.LowerNotAllowed && alpha != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter)
                                            {
                                                passwordDefinition.AppendLine(alphaLowerCharacters.Maximum >= 1 ?
                                               $" ● Require Lowercase alphabetic characters Minimum: {alphaLowerCharacters.Minimum} | Maximum : {alphaLowerCharacters.Maximum}." :
                                               $" ● Require Lowercase alphabetic characters Minimum: {alphaLowerCharacters.Minimum}.");
                                            }

                                            // Banning numbers replaces the numeric requirement and
                                            // the begin/end rules with a single line, because the
                                            // other rules would be moot.
                                            if (policy.LengthAlphaNumericSettings.DoNotAllowNumbers)
                                                passwordDefinition.AppendLine(" ● Do not allow Numeric characters.");
                                            else
                                            {
                                                var numCharacters = policy.LengthAlphaNumericSettings.MustNumbers;
                                                if (numCharacters != null && numCharacters.Enable)
                                                {
                                                    passwordDefinition.AppendLine(numCharacters.Maximum >= 1 ?
                                                   $" ● Require numeric characters Minimum: {numCharacters.Minimum} | Maximum : {numCharacters.Maximum}." :
                                                   $" ● Require numeric characters Minimum: {numCharacters.Minimum}.");
                                                }

                                                // The begin and end rules are independent, so both
                                                // lines can appear together.
                                                if (policy.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheBegining)
                                                    passwordDefinition.AppendLine(" ● Must not begin with a numeric character.");

                                                if (policy.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheEnd)
                                                    passwordDefinition.AppendLine(" ● Must not end with a numeric character.");

                                            }
                                        }

                                        if (policy.SpecialCharactersSettings != null)
                                        {
                                            // Banning special characters likewise hides the
                                            // requirement, position and allowed-set lines.
                                            if (policy.SpecialCharactersSettings.DoNotAllowSpecialChars)
                                                passwordDefinition.AppendLine(" ● Do not allow special characters.");
                                            else
                                            {
                                                var specCharacters = policy.SpecialCharactersSettings.MustSymbols;
                                                if (specCharacters != null && specCharacters.Enable)
                                                {
                                                    passwordDefinition.AppendLine(specCharacters.Maximum >= 1 ?
                                                   $" ● Require special characters Minimum: {specCharacters.Minimum} | Maximum : {specCharacters.Maximum}." :
                                                   $" ● Require special characters Minimum: {specCharacters.Minimum}.");
                                                }

                                                if (policy.SpecialCharactersSettings.DoNotAllowAtBegining)
                                                    passwordDefinition.AppendLine(" ● Must not begin with a special character.");

                                                if (policy.SpecialCharactersSettings.DoNotAllowAtEnd)
                                                    passwordDefinition.AppendLine(" ● Must not end with a special character.");

                                                // Spaces in the allowed set are written out as the
                                                // word "space" so they are visible. For example, "!
                                                // @" is shown as "!space@".
                                                if (policy.SpecialCharactersSettings.UseSpecialSymbolsSet && !string.IsNullOrWhiteSpace(policy.SpecialCharactersSettings.SpecialSymbolsSet))
                                                {
                                                    passwordDefinition.AppendLine(
                                                        $" ● Use only these special characters: {policy.SpecialCharactersSettings.SpecialSymbolsSet.Replace(" ", "space")} .");
                                                }

                                            }
                                        }

                                        if (policy.PatternsSettings != null)
                                        {
                                            var patterns = policy.PatternsSettings;
                                            if (patterns.DoNotAllowFullName)
                                                passwordDefinition.AppendLine(" ● Prevent any part of user's full name.");
                                            // A MaxLengthUserId of 0 leaves out the sentence about
                                            // the sequential-character limit.
                                            if (patterns.DoNotAllowUserId)
                                                passwordDefinition.AppendLine(patterns.MaxLengthUserId != 0 ?
                                                   $" ● Prevent sequence of UserID characters in password. No more than {patterns.MaxLengthUserId} sequential characters from UserID." :
                                                   $" ● Prevent sequence of UserID characters in password.");
                                            // These counts are printed as stored, with no check
                                            // for zero or a negative value.
                                            if (patterns.DoNotAllowRepeatingChars)
                                                passwordDefinition.AppendLine(
                                                    $" ● Prevent repeating characters. No more than {patterns.CountRepeatingChars} repeating characters.");
                                            if (patterns.DoNotAllowRepeatingPattern)
                                                passwordDefinition.AppendLine(
                                                    $" ● Prevent repeating patterns. No more than {patterns.CountRepeatingPattern} characters in a patterns.");
                                            if (patterns.DoNotAllowRepeatingSequences)
                                                passwordDefinition.AppendLine(
                                                    $" ● Prevent repeating sequences. No more than {patterns.CountRepeatingSequences} sequential characters sequences.");
                                            if (patterns.DoNotAllowRepeatingPalindromes)
                                                passwordDefinition.AppendLine(
                                                    $" ● Prevent palindromes.");
                                            if (patterns.ExcludeSimilarCharacters)
                                                passwordDefinition.AppendLine(
                                                    $"● Exclude similar characters in generated passwords.");
                                        }


                                    }
                                    // cp is assigned only once the whole text is built. An
                                    // exception from FromXml or while building leaves cp empty.
                                    cp = passwordDefinition.ToString();
                                }
                                catch
                                {
                                }
                                // The result is cached even when it is empty, under the raw XML as
                                // the key. The same failing XML is therefore not parsed again and
                                // keeps adding nothing.
                                _passwordDefinitions[_data.PolicyDetails.CustomPolicy] = cp;
                                if (!string.IsNullOrWhiteSpace(cp))
                                {
                                    definitions.Add(cp);
                                }
                            }
                        }

                        // Only an explicit true adds each of these labels.
                        if (_data.PolicyDetails.IsRequired == true)
                        {
                            definitions.Add("Required");
                        }
                        if (_data.PolicyDetails.IsReadOnly == true)
                        {
                            definitions.Add("Read-only");
                        }
                        if (_data.PolicyDetails.IsHidden == true)
                        {
                            // For this one property, the IsHidden flag is shown as a suffix
                            // restriction instead of "Hidden".
                            if (_data.PropertyId == "proxyAddressesData_Suffix")
                                definitions.Add("Restrict to these suffixes");
                            else
                                definitions.Add("Hidden");
                        }
                        // A null bound is skipped. A set bound is printed with its value's default
                        // string form.
                        if (_data.PolicyDetails.MinValue != null)
                        {
                            definitions.Add($"Min: {_data.PolicyDetails.MinValue.Value}");
                        }
                        if (_data.PolicyDetails.MaxValue != null)
                        {
                            definitions.Add($"Max: {_data.PolicyDetails.MaxValue.Value}");
                        }
                        if (!string.IsNullOrWhiteSpace(_data.PolicyDetails.DefaultValue))
                        {
                            // For license profiles, the default is Base64 text that holds UTF-8
                            // JSON of a LicenseProfItem, and its Name is shown. A null item or one
                            // with a blank Id shows "<unknown>". A decode or JSON error adds no
                            // Default fragment at all.
                            if (_data.PropertyId == "LicenseProfiles")
                            {
                                try
                                {
                                    byte[] convertedBase = Convert.FromBase64String(_data.PolicyDetails.DefaultValue);
                                    var item = JsonConvert.DeserializeObject<LicenseProfItem>(new UTF8Encoding().GetString(convertedBase));
                                    string licName = "<unknown>";

                                    if (item != null && !string.IsNullOrWhiteSpace(item.Id))
                                    {
                                        licName = item.Name;
                                    }

                                    definitions.Add($"Default: '{licName}'");
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                definitions.Add($"Default: '{_data.PolicyDetails.DefaultValue}'");
                            }
                        }
                        // The possible values themselves are not listed, only a marker.
                        // AllowManual set to true appends the user-input note.
                        if (!string.IsNullOrWhiteSpace(_data.PolicyDetails.PossibleValues))
                        {
                            definitions.Add($"Possible: <configured>{(_data.PolicyDetails.AllowManual == true ? " | Allow user input" : string.Empty)}");
                        }
                        if (!string.IsNullOrWhiteSpace(_data.PolicyDetails.Mask))
                        {
                            definitions.Add($"Mask: '{_data.PolicyDetails.Mask}'");
                        }
                        // Generation summaries share the same cache as the password summaries,
                        // keyed by the raw rule text.
                        if (!string.IsNullOrWhiteSpace(_data.PolicyDetails.Generation))
                        {
                            if (_passwordDefinitions.ContainsKey(_data.PolicyDetails.Generation))
                            {
                                string pd = _passwordDefinitions[_data.PolicyDetails.Generation];
                                if (!string.IsNullOrWhiteSpace(pd))
                                {
                                    definitions.Add(pd);
                                }
                            }
                            else
                            {
                                string genRule = _data.PolicyDetails.Generation;
                                // Only text that contains a GenerationExpresionRule start tag,
                                // with attributes or self-closing, is parsed as XML. Any other
                                // rule text is shown as written.
                                if (genRule.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 ||
                                    genRule.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1)
                                {
                                    try
                                    {
                                        // Line breaks are stripped before reading. The display
                                        // text is taken from the first DisplayName element. If
                                        // reading throws, genRule keeps the raw rule text.
                                        using (XmlReader reader = XmlReader.Create(
                                            new StringReader(
                                                genRule.Trim().Replace("\r", "")
                                                    .Replace("\n", ""))))
                                        {
                                            reader.ReadToFollowing("DisplayName");
                                            reader.MoveToElement();
                                            string genDef = reader.ReadElementContentAsString();

                                            genRule = $"{genDef}";
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                // The cached value always starts with "Generation: ", so it is
                                // never blank and is always added. For example, a DisplayName of
                                // "First.Last" gives "Generation: First.Last".
                                _passwordDefinitions[_data.PolicyDetails.Generation] = $"Generation: {genRule}";
                                if (!string.IsNullOrWhiteSpace(_passwordDefinitions[_data.PolicyDetails.Generation]))
                                {
                                    definitions.Add(_passwordDefinitions[_data.PolicyDetails.Generation]);
                                }
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(_data.PolicyDetails.AltGenerationPolicy))
                        {
                            if (_passwordDefinitions.ContainsKey(_data.PolicyDetails.AltGenerationPolicy))
                            {
                                string ad = _passwordDefinitions[_data.PolicyDetails.AltGenerationPolicy];
                                if (!string.IsNullOrWhiteSpace(ad))
                                {
                                    definitions.Add(ad);
                                }
                            }
                            else
                            {
                                string ap = string.Empty;
                                try
                                {
                                    // The text starts with "Conflict: ", and each of the four
                                    // handled resolution modes appends its own label. Any other
                                    // mode leaves just the prefix, followed by whatever segments
                                    // come after.
                                    StringBuilder altDefinition = new StringBuilder("Conflict: ");
                                    AlternateNamePolicy altPolicy = AlternateNamePolicy.FromXml(_data.PolicyDetails.AltGenerationPolicy);

                                    if (altPolicy.ConflictResolution == ConflictResolutionMode.StopAndNotify)
                                    {
                                        altDefinition.Append("Stop");
                                    }
                                    if (altPolicy.ConflictResolution == ConflictResolutionMode.ContinueAndSuffixWithCounter)
                                    {
                                        altDefinition.Append("Add counter");
                                    }
                                    if (altPolicy.ConflictResolution == ConflictResolutionMode.TryAlternativeStopAndNotify)
                                    {
                                        altDefinition.Append("Try alternate");
                                    }
                                    if (altPolicy.ConflictResolution == ConflictResolutionMode.TryAlternativeAndSuffixWithCounter)
                                    {
                                        altDefinition.Append("Alternate with counter");
                                    }
                                    // The alternate rule's DisplayName is read the same way as the
                                    // main rule's. If the read fails, alterGenRule stays empty and
                                    // the segment is left out.
                                    if (!string.IsNullOrWhiteSpace(altPolicy.AlternateGenerationRule))
                                    {
                                        string alterGenRule = string.Empty;

                                        try
                                        {
                                            using (XmlReader reader = XmlReader.Create(
                                                new StringReader(
                                                    altPolicy.AlternateGenerationRule.Trim().Replace("\r", "")
                                                        .Replace("\n", ""))))
                                            {
                                                reader.ReadToFollowing("DisplayName");
                                                reader.MoveToElement();
                                                string genDef = reader.ReadElementContentAsString();
                                                alterGenRule = $"{genDef}";
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        if (!string.IsNullOrWhiteSpace(alterGenRule))
                                        {
                                            altDefinition.Append(" | ");
                                            altDefinition.Append($"Alternative Generation: {alterGenRule}");
                                        }
                                    }
                                    // The counter format is shown verbatim.
                                    if (!string.IsNullOrWhiteSpace(altPolicy.CounterFormat))
                                    {
                                        altDefinition.Append(" | ");
                                        altDefinition.Append($"Counter: {altPolicy.CounterFormat}");
                                    }
                                    if (altPolicy.PrefixValidation)
                                    {
                                        altDefinition.Append(" | ");
                                        altDefinition.Append($"Validate by prefix");
                                    }
                                    // For example, StopAndNotify with CounterFormat "00" and
                                    // PrefixValidation set gives "Conflict: Stop | Counter: 00 |
                                    // Validate by prefix".
                                    ap = altDefinition.ToString();
                                }
                                catch
                                {
                                }
                                // As with the password summary, an exception caches an empty
                                // string, so that XML adds nothing on later reads.
                                _passwordDefinitions[_data.PolicyDetails.AltGenerationPolicy] = ap;
                                if (!string.IsNullOrWhiteSpace(ap))
                                {
                                    definitions.Add(ap);
                                }
                            }
                        }
                        // The override label is appended last, after every generated fragment.
                        if (!string.IsNullOrWhiteSpace(_data.PolicyDetails.OvrLabel))
                        {
                            definitions.Add($"Override: {_data.PolicyDetails.OvrLabel}");
                        }

                        if (definitions.Count == 0)
                        {
                            return string.Empty;
                        }

                        // For example, the fragments "Required", "Max: 64" and "Default: 'x'"
                        // become "Required | Max: 64 | Default: 'x'".
                        return string.Join(" | ", definitions);
                    }
                }
                // Reached when there is no data or no PolicyDetails.
                return string.Empty;
            }
        }

        /// <summary>
        /// Row-level read-only flag. Every assignment calls Changed, even when the value is the
        /// same, and _data is not updated.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return this._isReadOnly;
            }
            set
            {
                this._isReadOnly = value;
                Changed();
            }
        }

        /// <summary>
        /// Calls PropStateChanged with this instance when a callback is attached. With no callback
        /// attached, it does nothing.
        /// </summary>
        private void Changed()
        {
            if (PropStateChanged != null)
            {
                PropStateChanged(this);
            }
        }

        /// <summary>
        /// Row-level hidden flag. It works like IsReadOnly: every assignment calls Changed, and
        /// _data is not touched.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                return this._isHidden;
            }
            set
            {
                this._isHidden = value;
                Changed();
            }
        }

        /// <summary>
        /// Static cache shared by every instance. Keys are raw password-policy, generation-rule and
        /// alternate-policy texts, all in one key space, and values are their rendered summaries.
        /// Nothing here removes entries, so it grows with each distinct text seen.
        /// </summary>
        static Dictionary<string, string> _passwordDefinitions = new Dictionary<string, string>();
    }

}
