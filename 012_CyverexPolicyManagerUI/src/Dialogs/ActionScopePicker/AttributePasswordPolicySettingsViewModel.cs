/*
 * View model for a dialog that edits the password policy attached to an attribute, on top of the
 * attribute policy settings the base class handles. The constructor reads the stored custom policy
 * XML from the attribute's data and parses it. When nothing is stored or parsing fails, it falls
 * back to a disabled default policy. Every editable property reads and writes straight through to
 * the one PasswordPolicyObject and raises a change notification so bound controls refresh.
 * OkCommand closes the dialog with a true result only while CanOkCommand passes, and
 * GetAttributePolicyDetails then turns the policy back into XML only if it is enabled.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.PasswordPolicy;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;


namespace Cyverex.PolicyManagerUI.Dialogs.ActionScopePicker
{
    using PasswordPolicy = Cyverex.PolicyManager.Common.PasswordPolicy.PasswordPolicy;
    internal class AttributePasswordPolicySettingsViewModel : AttributePolicySettingsViewModel
    {
        /// <summary>
        /// The constructor always leaves PasswordPolicyObject non-null. Nearly every property below
        /// dereferences it without a check, so a null policy here would make binding throw.
        /// </summary>
        public AttributePasswordPolicySettingsViewModel(AttrPropDef attrPropDef, Window hwnd
            , ConfigWindowViewModel parentVm) : base(attrPropDef, hwnd, parentVm, false)
        {

            // The XML stays empty when attrPropDef, its data, PolicyDetails or CustomPolicy is
            // missing, or when CustomPolicy is only whitespace. In that case parsing is skipped.
            string password_policy_xml = string.Empty;
            if (attrPropDef != null)
            {
                AttributePolicyInfo info = attrPropDef.GetData();
                if (info != null && info.PolicyDetails != null && !string.IsNullOrWhiteSpace(info.PolicyDetails.CustomPolicy))
                {
                    password_policy_xml = info.PolicyDetails.CustomPolicy;
                }
            }

            PasswordPolicy passwordPolicy = null;
            if (!string.IsNullOrWhiteSpace(password_policy_xml))
            {
                // A parse failure is logged and swallowed. passwordPolicy stays null, so the
                // default-policy fallback below takes over instead of the dialog failing to open.
                try
                {
                    passwordPolicy = PasswordPolicy.FromXml(password_policy_xml);
                }
                catch (Exception ex)
                {
                    PM.GetLog().Trace(ex, "ConfigureCommand>>");
                }
            }
            // The fallback default is switched off. An attribute with no stored policy therefore
            // opens with a disabled editor, and GetAttributePolicyDetails writes a null
            // CustomPolicy unless the user turns the policy on.
            if (passwordPolicy == null)
            {
                passwordPolicy = PasswordPolicy.GetDefault();
                passwordPolicy.Enabled = false;
            }

            PasswordPolicyObject = passwordPolicy;
            // The window is kept so OkCommand and RemoveCommand can set its DialogResult and close
            // it.
            Hwnd = hwnd;
        }

        /// <summary>
        /// Validation runs in two stages: password-policy consistency (only while Enabled), then
        /// the attribute value fields (always). For example, MinPwdLength 8 with MaxPwdLength 6
        /// fails because 6 &gt; 0 and 6 &lt; 8. MaxPwdLength 0 passes, because 0 is treated as no
        /// upper bound.
        /// </summary>
        public bool CanOkCommand()
        {
            // validate the filled params before save

            bool valid_passpolicy = false;
            // While disabled, valid_passpolicy stays false but is never consulted, because the
            // early return below also requires Enabled.
            if (Enabled)
            {
                // Each must-contain rule is checked only if its character class is allowed and the
                // rule is enabled. A Maximum of 0 means unbounded, so a rule fails only when
                // Maximum is non-zero and below Minimum, e.g. Minimum 3, Maximum 2. The upper or
                // lower rule is skipped when that case is disallowed, all alphabetic rules are
                // skipped when letters are disallowed, and a chosen special symbol set must be
                // non-blank.
                if ((MaxPwdLength > 0 && MaxPwdLength < MinPwdLength)
                    || ((AlphabeticalOptions != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter)
                    && ((MustCharacters != null && MustCharacters.Enable && MustCharacters.Maximum < MustCharacters.Minimum && MustCharacters.Maximum != 0) ||
                        (AlphabeticalOptions != AlphabeticalOptionsEnum.UpperNotAllowed && MustUpper != null && MustUpper.Enable && MustUpper.Maximum < MustUpper.Minimum && MustUpper.Maximum != 0) ||
                        (AlphabeticalOptions != AlphabeticalOptionsEnum.LowerNotAllowed && MustLower != null && MustLower.Enable && MustLower.Maximum < MustLower.Minimum && MustLower.Maximum != 0))
                    )
                    || (!DoNotAllowNumbers && MustNumbers != null && MustNumbers.Enable && MustNumbers.Maximum < MustNumbers.Minimum && MustNumbers.Maximum != 0)
                    || (!DoNotAllowSpecialChars && MustSymbols != null && MustSymbols.Enable && MustSymbols.Maximum < MustSymbols.Minimum && MustSymbols.Maximum != 0)
                    || (!DoNotAllowSpecialChars && UseSpecialSymbolsSet && string.IsNullOrWhiteSpace(SpecialSymbolsSet))
                    )
                {
                    valid_passpolicy = false;
                }
                else
                {
                    valid_passpolicy = true;
                }
            }
            if (Enabled && !valid_passpolicy)
            {
                return false;
            }


            // do not allow ok if some next boxes are not valid
            if ((HasMinValue && (MinValue <= 0 || MinValue == null))
                || (HasMaxValue && (MaxValue <= 0 || MaxValue == null))
                || (HasMask && string.IsNullOrWhiteSpace(Mask))
                || (HasGenerationValue && string.IsNullOrWhiteSpace(Generation))
                || (HasProhibitedValue && string.IsNullOrWhiteSpace(ProhibitedChars))
                || (HasDefaultValue && string.IsNullOrWhiteSpace(Default))
                || (HasPossValue && string.IsNullOrWhiteSpace(PossibleValues))
                || (HasAltLablel && string.IsNullOrWhiteSpace(AltLablel))
                ) 
            {
                // These field checks run whether or not the policy is enabled. Each Has* flag that
                // is set requires its value to be non-blank, or positive for MinValue and
                // MaxValue, where null also fails.
                return false;
            }

            return true; //return true if no errors
        }

        /// <summary>
        /// A new RCommand is built on every read, pairing the close action with CanOkCommand.
        /// </summary>
        public ICommand OkCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // DialogResult is set to true before closing, so the code that opened the
                    // dialog sees a confirmed result and can then read GetAttributePolicyDetails.
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, CanOkCommand);
            }
        }

        /// <summary>
        /// Remove is offered only when _editmode is set.
        /// </summary>
        public bool CanRemoveCommand() => _editmode;
        public ICommand RemoveCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Both OK and Remove close with a true result. DoClearPolicy being set is what
                    // sets a removal apart from a save.
                    DoClearPolicy = true;
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, CanRemoveCommand);
            }
        }

        /// <summary>
        /// The base class fills in the details first; only CustomPolicy is replaced. An enabled
        /// policy is written as its XML, which is the same form the constructor parses back with
        /// FromXml. A disabled one becomes null, so turning the policy off clears any stored custom
        /// policy.
        /// </summary>
        public override AttributePolicyDetails GetAttributePolicyDetails()
        {
            var res = base.GetAttributePolicyDetails();
            if (Enabled)
            {
                res.CustomPolicy = PasswordPolicyObject.ToXml();
            }
            else
            {
                res.CustomPolicy = null;
            }
            return res;
        }

        /// <summary>
        /// The single source of truth for every policy property below. Replacing the object does
        /// not raise change notifications for the properties that read from it.
        /// </summary>
        public PasswordPolicy PasswordPolicyObject { get; set; }

        public Window Hwnd { get; set; }
        /// <summary>
        /// This flag gates both the policy checks in CanOkCommand and whether
        /// GetAttributePolicyDetails stores any XML.
        /// </summary>
        public bool Enabled
        {
            get { return PasswordPolicyObject.Enabled; }
            set { PasswordPolicyObject.Enabled = value; Notify(() => Enabled); }
        }

        public int MinPwdLength
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.MinLength;}
            set { PasswordPolicyObject.LengthAlphaNumericSettings.MinLength = value; Notify(() => MinPwdLength); }
        }

        /// <summary>
        /// Zero is accepted by CanOkCommand as no maximum. Any other value must be at least
        /// MinPwdLength.
        /// </summary>
        public int MaxPwdLength
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.MaxLength; }
            set { PasswordPolicyObject.LengthAlphaNumericSettings.MaxLength = value; Notify(() => MaxPwdLength); }
        }


        /// <summary>
        /// Pairs display labels with enum values for a selector. The list is rebuilt on every read.
        /// </summary>
        public static List<KeyValuePair<string, AlphabeticalOptionsEnum>> ListOfAlphabeticOptions
        {
            get
            {
                return new List<KeyValuePair<string, AlphabeticalOptionsEnum>>
                {
                new KeyValuePair<string, AlphabeticalOptionsEnum>("Allow any Alphabetic characters", AlphabeticalOptionsEnum.AllowAnyAlphaCharacter),
                new KeyValuePair<string, AlphabeticalOptionsEnum>("Do not allow Alphabetic characters", AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter),
                new KeyValuePair<string, AlphabeticalOptionsEnum>("Force Mixed-case", AlphabeticalOptionsEnum.ForceMixedCase),
                new KeyValuePair<string, AlphabeticalOptionsEnum>("Do not allow Lowercase", AlphabeticalOptionsEnum.LowerNotAllowed),
                new KeyValuePair<string, AlphabeticalOptionsEnum>("Do not allow Uppercase", AlphabeticalOptionsEnum.UpperNotAllowed)
                }; ;
            }
        }

        /// <summary>
        /// The bool value is true for "do not allow", matching DoNotAllowNumbers, so a selector's
        /// chosen value can map directly onto that property. ListOfSpecialOption below follows the
        /// same convention for DoNotAllowSpecialChars.
        /// </summary>
        public List<KeyValuePair<string, bool>> ListOfNumericOption
        {
            get
            {
                return new List<KeyValuePair<string, bool>>
                {
                    new KeyValuePair<string, bool>("Do not allow Numeric characters", true),
                    new KeyValuePair<string, bool>("Allow any Numeric characters", false)
                };

            }
        }

        public List<KeyValuePair<string, bool>> ListOfSpecialOption
        {
            get
            {
                return new List<KeyValuePair<string, bool>>
                {
                    new KeyValuePair<string, bool>("Do not allow Special characters", true),
                    new KeyValuePair<string, bool>("Allow any Special characters", false)
                };

            }
        }


        /// <summary>
        /// These three are derived, read-only flags. They change only when the setter of the
        /// property they depend on notifies them explicitly.
        /// </summary>
        public bool IsAlphaControlsEnabled
        {
            get { return AlphabeticalOptions != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter; }
        }
        public bool IsNumersControlsEnabled
        {
            get { return !DoNotAllowNumbers; }
        }
        public bool IsSpecialControlsEnabled
        {
            get { return !DoNotAllowSpecialChars; }
        }

        /// <summary>
        /// The setter also notifies IsNumersControlsEnabled, since that value is computed from this
        /// one and would otherwise show stale state.
        /// </summary>
        public bool DoNotAllowNumbers
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbers; }
            set
            {
                PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbers = value;
                Notify(() => DoNotAllowNumbers);
                Notify(() => IsNumersControlsEnabled);

            }
        }
        public bool DoNotAllowSpecialChars
        {
            get { return PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowSpecialChars; }
            set
            {
                PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowSpecialChars = value;
                Notify(() => DoNotAllowSpecialChars);
                Notify(() => IsSpecialControlsEnabled);
            }
        }

        /// <summary>
        /// Changing this option affects the enabled state of the alphabetic controls and the
        /// visibility of the upper and lower rules, so all of those are notified along with the
        /// option itself.
        /// </summary>
        public AlphabeticalOptionsEnum AlphabeticalOptions
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.AlphabeticalOptions; }
            set
            {
                PasswordPolicyObject.LengthAlphaNumericSettings.AlphabeticalOptions = value;
                Notify(() => AlphabeticalOptions);
                Notify(() => IsAlphaControlsEnabled);

                Notify(() => MustUpperVisibility);
                Notify(() => MustLowerVisibility);
                Notify("");
            }
        }
        /// <summary>
        /// Hides the uppercase rule when uppercase is disallowed. CanOkCommand likewise ignores
        /// MustUpper in that case, so hidden settings cannot block OK. MustLowerVisibility mirrors
        /// this for lowercase.
        /// </summary>
        public Visibility MustUpperVisibility
        {
            get
            {
                if (AlphabeticalOptions != AlphabeticalOptionsEnum.UpperNotAllowed)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        public Visibility MustLowerVisibility
        {
            get
            {
                if (AlphabeticalOptions != AlphabeticalOptionsEnum.LowerNotAllowed)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The must-contain rules are exposed as objects with no setter here. Edits to their
        /// Enable, Minimum and Maximum go straight to the rule objects without a notification from
        /// this class, and CanOkCommand reads those same fields.
        /// </summary>
        public MustContainRule MustCharacters
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.MustCharacters; }
        }

        public MustContainRule MustUpper
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.MustUppercaseCharacters; }
        }
        public MustContainRule MustLower
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.MustLowercaseCharacters; }
        }

        public MustContainRule MustNumbers
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.MustNumbers; }
        }

        public MustContainRule MustSymbols
        {
            get { return PasswordPolicyObject.SpecialCharactersSettings.MustSymbols; }
        }


        /// <summary>
        /// Position restrictions for digits and for special characters. They pass straight through
        /// to the policy and are not cross-checked by CanOkCommand.
        /// </summary>
        public bool DoNotAllowNumbersAtTheBegining
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheBegining; }
            set { PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheBegining = value; Notify(() => DoNotAllowNumbersAtTheBegining); }
        }
        public bool DoNotAllowNumbersAtTheEnd
        {
            get { return PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheEnd; }
            set { PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheEnd = value; Notify(() => DoNotAllowNumbersAtTheEnd); }
        }

        public bool DoNotAllowSpecialCharsAtTheBegining
        {
            get { return PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtBegining; }
            set { PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtBegining = value; Notify(() => DoNotAllowSpecialCharsAtTheBegining); }
        }
        public bool DoNotAllowSpecialCharsAtTheEnd
        {
            get { return PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtEnd; }
            set { PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtEnd = value; Notify(() => DoNotAllowSpecialCharsAtTheEnd); }
        }

        /// <summary>
        /// When this is on and special characters are allowed, CanOkCommand requires
        /// SpecialSymbolsSet to be non-blank.
        /// </summary>
        public bool UseSpecialSymbolsSet
        {
            get { return PasswordPolicyObject.SpecialCharactersSettings.UseSpecialSymbolsSet; }
            set { PasswordPolicyObject.SpecialCharactersSettings.UseSpecialSymbolsSet = value; Notify(() => UseSpecialSymbolsSet); }
        }

        public string SpecialSymbolsSet
        {
            get {
                return PasswordPolicyObject.SpecialCharactersSettings.SpecialSymbolsSet;
            }
            set { PasswordPolicyObject.SpecialCharactersSettings.SpecialSymbolsSet = value; Notify(() => SpecialSymbolsSet); }
        }

        /// <summary>
        /// The pattern settings pass straight through to PatternsSettings. CanOkCommand applies no
        /// range checks to them, so counts such as MaxLengthUserId or CountRepeatingChars are
        /// stored as entered.
        /// </summary>
        public bool DoNotAllowUserId
        {
            get { return PasswordPolicyObject.PatternsSettings.DoNotAllowUserId; }
            set { PasswordPolicyObject.PatternsSettings.DoNotAllowUserId = value; Notify(() => DoNotAllowUserId); }
        }
        public int MaxLengthUserId
        {
            get { return PasswordPolicyObject.PatternsSettings.MaxLengthUserId; }
            set { PasswordPolicyObject.PatternsSettings.MaxLengthUserId = value; Notify(() => MaxLengthUserId); }
        }
        public bool DoNotAllowFullName
        {
            get { return PasswordPolicyObject.PatternsSettings.DoNotAllowFullName; }
            set { PasswordPolicyObject.PatternsSettings.DoNotAllowFullName = value; Notify(() => DoNotAllowFullName); }
        }
        public bool DoNotAllowRepeatingChars
        {
            get { return PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingChars; }
            set { PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingChars = value; Notify(() => DoNotAllowRepeatingChars); }
        }
        public int CountRepeatingChars
        {
            get { return PasswordPolicyObject.PatternsSettings.CountRepeatingChars; }
            set { PasswordPolicyObject.PatternsSettings.CountRepeatingChars = value; Notify(() => CountRepeatingChars); }
        }
        public bool DoNotAllowRepeatingPattern
        {
            get { return PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPattern; }
            set { PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPattern = value; Notify(() => DoNotAllowRepeatingPattern); }
        }

        public int CountRepeatingPattern
        {
            get { return PasswordPolicyObject.PatternsSettings.CountRepeatingPattern; }
            set { PasswordPolicyObject.PatternsSettings.CountRepeatingPattern = value; Notify(() => CountRepeatingPattern); }
        }
        public bool DoNotAllowRepeatingSequences
        {
            get { return PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingSequences; }
            set { PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingSequences = value; Notify(() => DoNotAllowRepeatingSequences); }
        }
        public int CountRepeatingSequences
        {
            get { return PasswordPolicyObject.PatternsSettings.CountRepeatingSequences; }
            set { PasswordPolicyObject.PatternsSettings.CountRepeatingSequences = value; Notify(() => CountRepeatingSequences); }
        }
        public bool DoNotAllowRepeatingPalindromes
        {
            get { return PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPalindromes; }
            set { PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPalindromes = value; Notify(() => DoNotAllowRepeatingPalindromes); }
        }
        public bool ExcludeSimilarCharacters
        {
            get { return PasswordPolicyObject.PatternsSettings.ExcludeSimilarCharacters; }
            set { PasswordPolicyObject.PatternsSettings.ExcludeSimilarCharacters = value; Notify(() => ExcludeSimilarCharacters); }
        }


        /// <summary>
        /// The history settings pass through to PasswordHistorySettings in the same way. The age
        /// and remembered counts are likewise not validated before OK.
        /// </summary>
        public bool EnablePasswordAge
        {
            get { return PasswordPolicyObject.PasswordHistorySettings.EnablePasswordAge; }
            set { PasswordPolicyObject.PasswordHistorySettings.EnablePasswordAge = value; Notify(() => EnablePasswordAge); }
        }
        public int PasswordAgeDays
        {
            get { return PasswordPolicyObject.PasswordHistorySettings.PasswordAgeDays; }
            set { PasswordPolicyObject.PasswordHistorySettings.PasswordAgeDays = value; Notify(() => PasswordAgeDays); }
        }
        public bool EnableNumberRemembered
        {
            get { return PasswordPolicyObject.PasswordHistorySettings.EnableNumberRemembered; }
            set { PasswordPolicyObject.PasswordHistorySettings.EnableNumberRemembered = value; Notify(() => EnableNumberRemembered); }
        }
        public int NumberRemembered
        {
            get { return PasswordPolicyObject.PasswordHistorySettings.NumberRemembered; }
            set { PasswordPolicyObject.PasswordHistorySettings.NumberRemembered = value; Notify(() => NumberRemembered); }
        }
    }
}
