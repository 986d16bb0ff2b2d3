/*
 * Backs the password policy dialog without holding any settings of its own. Each property reads
 * from the PasswordPolicy object given to the constructor, or from one of its nested settings
 * groups. Each setter writes straight back there and then raises change notifications, so edits
 * reach that object as soon as a binding pushes them. Setters never validate. IsOkEnabled checks
 * the policy as a whole and serves as the can-execute guard of OKCommand, which closes the window
 * held in Hwnd with a true DialogResult. Derived values, such as the Is*ControlsEnabled flags and
 * the Must*Visibility values, are re-announced by the setters they depend on.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.PasswordPolicy;

namespace Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy
{
    public class PasswordPolicyDlgVM : VMBase
    {
        /// <summary>
        /// Stores the policy object that every property below reads and writes. That object and its
        /// LengthAlphaNumericSettings, SpecialCharactersSettings, PatternsSettings and
        /// PasswordHistorySettings groups must be non-null before any binding reads, because no
        /// getter checks them.
        /// </summary>
        public PasswordPolicyDlgVM(PolicyManager.Common.PasswordPolicy.PasswordPolicy passwordPolicyObject)
        {
            PasswordPolicyObject = passwordPolicyObject;
        }

        public PolicyManager.Common.PasswordPolicy.PasswordPolicy PasswordPolicyObject { get; set; }
        /// <summary>
        /// The dialog window, assigned from outside. OKCommand sets its DialogResult and closes it,
        /// so it must be set before OK can run.
        /// </summary>
        public Window Hwnd { get; set; }

        public bool Enabled
        {
            get => PasswordPolicyObject.Enabled;
            set
            {
                PasswordPolicyObject.Enabled = value;
                Notify(()=>Enabled);
            }
        }

        /// <summary>
        /// Written with no range check. A minimum larger than a non-zero maximum is accepted here
        /// and only shows up by disabling OK through IsOkEnabled.
        /// </summary>
        public int MinPwdLength
        {
            get => PasswordPolicyObject.LengthAlphaNumericSettings.MinLength;
            set
            {
                PasswordPolicyObject.LengthAlphaNumericSettings.MinLength = value;
                Notify(()=>MinPwdLength);
            }
        }
        
        /// <summary>
        /// IsOkEnabled reads a maximum of 0 as no upper limit and then skips the comparison with
        /// MinPwdLength.
        /// </summary>
        public int MaxPwdLength
        {
            get => PasswordPolicyObject.LengthAlphaNumericSettings.MaxLength;
            set
            {
                PasswordPolicyObject.LengthAlphaNumericSettings.MaxLength = value;
                Notify(()=>MaxPwdLength);
            }
        }

        /// <summary>
        /// Static and rebuilt on every read, so each caller gets a new list. Each pair matches a
        /// label with one AlphabeticalOptionsEnum value of the kind that AlphabeticalOptions
        /// stores.
        /// </summary>
        public static List<KeyValuePair<string, AlphabeticalOptionsEnum>> ListOfAlphabeticOptions
        {
            get
            {
                var alphabeticOptions = new List<KeyValuePair<string, AlphabeticalOptionsEnum>>
                {
                    new KeyValuePair<string, AlphabeticalOptionsEnum>(
                        "Allow any Alphabetic characters", AlphabeticalOptionsEnum.AllowAnyAlphaCharacter),
                    new KeyValuePair<string, AlphabeticalOptionsEnum>(
                        "Do not allow Alphabetic characters", AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter),
                    new KeyValuePair<string, AlphabeticalOptionsEnum>(
                        "Force Mixed Case", AlphabeticalOptionsEnum.ForceMixedCase),
                    new KeyValuePair<string, AlphabeticalOptionsEnum>(
                        "Do not allow Lowercase", AlphabeticalOptionsEnum.LowerNotAllowed),
                    new KeyValuePair<string, AlphabeticalOptionsEnum>
                        ("Do not allow Uppercase", AlphabeticalOptionsEnum.UpperNotAllowed)
                };
                return alphabeticOptions;
            }
        }
        
        /// <summary>
        /// Labels paired with the bool that DoNotAllowNumbers stores: the "Do not allow" entry
        /// carries true and the "Allow any" entry carries false. A new list is created on each
        /// read.
        /// </summary>
        public List<KeyValuePair<string, bool>> ListOfNumericOption => new List<KeyValuePair<string, bool>>
        {
            new KeyValuePair<string, bool>("Do not allow Numeric characters", true), 
            new KeyValuePair<string, bool>("Allow any Numeric Characters", false) 
        };

        /// <summary>
        /// Same shape as ListOfNumericOption, matched to DoNotAllowSpecialChars: true means special
        /// characters are disallowed.
        /// </summary>
        public List<KeyValuePair<string, bool>> ListOfSpecialOption => new List<KeyValuePair<string, bool>>
        {
            new KeyValuePair<string, bool>("Do not allow Special characters", true), 
            new KeyValuePair<string, bool>("Allow any Special Characters", false) 
        };



        /// <summary>
        /// False only for DoNotAllowAnyAlphaCharacter, the same case in which IsOkEnabled skips
        /// every alphabetic must-contain check. The AlphabeticalOptions setter re-announces it.
        /// </summary>
        public bool IsAlphaControlsEnabled => AlphabeticalOptions != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter;

        /// <summary>
        /// Both flags are plain inversions with no field of their own, so they change only when the
        /// matching DoNotAllow setter announces them.
        /// </summary>
        public bool IsNumersControlsEnabled => !DoNotAllowNumbers;
        public bool IsSpecialControlsEnabled => !DoNotAllowSpecialChars;

        public bool DoNotAllowNumbers
        {
            get => PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbers;
            set
            {
                PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbers = value;
                Notify(()=>DoNotAllowNumbers);
                // The enabled flag is derived from this value, so it has to be announced here, or
                // bound controls would keep their old enabled state.
                Notify(()=>IsNumersControlsEnabled);
            }
        }

        public bool DoNotAllowSpecialChars
        {
            get => PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowSpecialChars;
            set
            {
                PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowSpecialChars = value;
                Notify(()=>DoNotAllowSpecialChars);
                Notify(()=>IsSpecialControlsEnabled);
            }
        }

        public AlphabeticalOptionsEnum AlphabeticalOptions
        {
            get => PasswordPolicyObject.LengthAlphaNumericSettings.AlphabeticalOptions;
            set
            {
                // The chosen option drives IsAlphaControlsEnabled and both Must*Visibility values,
                // so those are announced by name. The empty-name notification after them is the
                // WPF convention for "all properties may have changed", which also refreshes any
                // other binding that reads the option.
                PasswordPolicyObject.LengthAlphaNumericSettings.AlphabeticalOptions = value;

                Notify(()=>AlphabeticalOptions);
                Notify(()=>IsAlphaControlsEnabled);
                Notify(()=>MustUpperVisibility);
                Notify(()=>MustLowerVisibility);

                Notify("");
            }
        }

        /// <summary>
        /// Collapsed only under UpperNotAllowed, the same case in which IsOkEnabled ignores
        /// MustUpper. MustLowerVisibility below mirrors this for LowerNotAllowed.
        /// </summary>
        public Visibility MustUpperVisibility => AlphabeticalOptions == AlphabeticalOptionsEnum.UpperNotAllowed ?
                    Visibility.Collapsed : Visibility.Visible;
        
        public Visibility MustLowerVisibility => AlphabeticalOptions == AlphabeticalOptionsEnum.LowerNotAllowed ?
            Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// These return the rule objects themselves, so edits made through them change the policy
        /// directly and raise no notification from this class. IsOkEnabled treats a null rule as
        /// nothing to check.
        /// </summary>
        public MustContainRule MustCharacters => PasswordPolicyObject.LengthAlphaNumericSettings.MustCharacters;
        public MustContainRule MustUpper => PasswordPolicyObject.LengthAlphaNumericSettings.MustUppercaseCharacters;
        public MustContainRule MustLower => PasswordPolicyObject.LengthAlphaNumericSettings.MustLowercaseCharacters;
        public MustContainRule MustNumbers => PasswordPolicyObject.LengthAlphaNumericSettings.MustNumbers;
        public MustContainRule MustSymbols => PasswordPolicyObject.SpecialCharactersSettings.MustSymbols;

        public bool DoNotAllowNumbersAtTheBegining
        {
            get=> PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheBegining;
            set
            {
                PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheBegining = value;
                Notify(()=>DoNotAllowNumbersAtTheBegining);
            }
        }

        public bool DoNotAllowNumbersAtTheEnd
        {
            get=> PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheEnd;
            set
            {
                PasswordPolicyObject.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheEnd = value;
                Notify(()=>DoNotAllowNumbersAtTheEnd);
            }
        }

        public bool DoNotAllowSpecialCharsAtTheBegining
        {
            get=> PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtBegining;
            set
            {
                PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtBegining = value;
                Notify(()=>DoNotAllowSpecialCharsAtTheBegining);
            }
        }

        
        public bool DoNotAllowSpecialCharsAtTheEnd
        {
            get=> PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtEnd;
            set
            {
                PasswordPolicyObject.SpecialCharactersSettings.DoNotAllowAtEnd = value;
                Notify(()=>DoNotAllowSpecialCharsAtTheEnd);
            }
        }
        
        public bool UseSpecialSymbolsSet
        {
            get=> PasswordPolicyObject.SpecialCharactersSettings.UseSpecialSymbolsSet;
            set
            {
                PasswordPolicyObject.SpecialCharactersSettings.UseSpecialSymbolsSet = value;
                Notify(()=>UseSpecialSymbolsSet);
            }
        }
        
        public string SpecialSymbolsSet
        {
            get=> PasswordPolicyObject.SpecialCharactersSettings.SpecialSymbolsSet;
            set
            {
                PasswordPolicyObject.SpecialCharactersSettings.SpecialSymbolsSet = value;
                Notify(()=>SpecialSymbolsSet);
            }
        }
        
        /// <summary>
        /// The pattern and history properties from here on follow the same read-through,
        /// write-through shape with no checks. IsOkEnabled does not look at them, so any values
        /// they hold pass through to OK.
        /// </summary>
        public bool DoNotAllowUserId
        {
            get=> PasswordPolicyObject.PatternsSettings.DoNotAllowUserId;
            set
            {
                PasswordPolicyObject.PatternsSettings.DoNotAllowUserId = value;
                Notify(()=>DoNotAllowUserId);
            }
        }
        
        public int MaxLengthUserId
        {
            get=> PasswordPolicyObject.PatternsSettings.MaxLengthUserId;
            set
            {
                PasswordPolicyObject.PatternsSettings.MaxLengthUserId = value;
                Notify(()=>MaxLengthUserId);
            }
        }

        public bool DoNotAllowFullName
        {
            get=> PasswordPolicyObject.PatternsSettings.DoNotAllowFullName;
            set
            {
                PasswordPolicyObject.PatternsSettings.DoNotAllowFullName = value;
                Notify(()=>DoNotAllowFullName);
            }
        }

        public bool DoNotAllowRepeatingChars
        {
            get=> PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingChars;
            set
            {
                PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingChars = value;
                Notify(()=>DoNotAllowRepeatingChars);
            }
        }
        
        public int CountRepeatingChars
        {
            get=> PasswordPolicyObject.PatternsSettings.CountRepeatingChars;
            set
            {
                PasswordPolicyObject.PatternsSettings.CountRepeatingChars = value;
                Notify(()=>CountRepeatingChars);
            }
        }

        public bool DoNotAllowRepeatingPattern
        {
            get=> PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPattern;
            set
            {
                PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPattern = value;
                Notify(()=>DoNotAllowRepeatingPattern);
            }
        }
        
        public int CountRepeatingPattern
        {
            get=> PasswordPolicyObject.PatternsSettings.CountRepeatingPattern;
            set
            {
                PasswordPolicyObject.PatternsSettings.CountRepeatingPattern = value;
                Notify(()=>CountRepeatingPattern);
            }
        }

        public bool DoNotAllowRepeatingSequences
        {
            get=> PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingSequences;
            set
            {
                PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingSequences = value;
                Notify(()=>DoNotAllowRepeatingSequences);
            }
        }
        
        public int CountRepeatingSequences
        {
            get=> PasswordPolicyObject.PatternsSettings.CountRepeatingSequences;
            set
            {
                PasswordPolicyObject.PatternsSettings.CountRepeatingSequences = value;
                Notify(()=>CountRepeatingSequences);
            }
        }
        
        public bool DoNotAllowRepeatingPalindromes
        {
            get=> PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPalindromes;
            set
            {
                PasswordPolicyObject.PatternsSettings.DoNotAllowRepeatingPalindromes = value;
                Notify(()=>DoNotAllowRepeatingPalindromes);
            }
        }
        
        public bool ExcludeSimilarCharacters
        {
            get=> PasswordPolicyObject.PatternsSettings.ExcludeSimilarCharacters;
            set
            {
                PasswordPolicyObject.PatternsSettings.ExcludeSimilarCharacters = value;
                Notify(()=>ExcludeSimilarCharacters);
            }
        }

        public bool EnablePasswordAge
        {
            get => PasswordPolicyObject.PasswordHistorySettings.EnablePasswordAge;
            set
            {
                PasswordPolicyObject.PasswordHistorySettings.EnablePasswordAge = value;
                Notify(()=>EnablePasswordAge);
            } 
        }

        public int PasswordAgeDays
        {
            get => PasswordPolicyObject.PasswordHistorySettings.PasswordAgeDays;
            set
            {
                PasswordPolicyObject.PasswordHistorySettings.PasswordAgeDays = value;
                Notify(()=>PasswordAgeDays);
            }
        }

        public bool EnableNumberRemembered
        {
            get => PasswordPolicyObject.PasswordHistorySettings.EnableNumberRemembered;
            set
            {
                PasswordPolicyObject.PasswordHistorySettings.EnableNumberRemembered = value;
                Notify(()=>EnableNumberRemembered);
            }
        }
        
        public int NumberRemembered
        {
            get => PasswordPolicyObject.PasswordHistorySettings.NumberRemembered;
            set
            {
                PasswordPolicyObject.PasswordHistorySettings.NumberRemembered = value;
                Notify(()=>NumberRemembered);
            }
        }
        
        

        /// <summary>
        /// A new RCommand is built on each read, with IsOkEnabled as its can-execute check. Running
        /// it sets DialogResult to true and then closes Hwnd.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() => 
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                },IsOkEnabled);
            }
        }

        /// <summary>
        /// Returns false at the first inconsistent pair and true when none is found. A maximum of 0
        /// means unbounded throughout. For length, Min 8 with Max 6 fails, while Min 8 with Max 0
        /// passes. Each must-contain rule is checked only when it exists, is enabled and its
        /// character class is currently allowed.
        /// </summary>
        public bool IsOkEnabled()
        {
            if (MaxPwdLength > 0 && MaxPwdLength < MinPwdLength)
            {
                return false;
            }
            // When all alphabetic characters are disallowed, the three letter rules are not
            // checked at all, matching IsAlphaControlsEnabled.
            if (AlphabeticalOptions != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter)
            {

                // Example: an enabled MustCharacters with Minimum 3 and Maximum 2 disables OK.
                // With Maximum 0 it passes, because 0 means no limit.
                if (MustCharacters != null && MustCharacters.Enable && MustCharacters.Maximum < MustCharacters.Minimum
                    && MustCharacters.Maximum != 0)
                {
                    return false;
                }
                        
                // The upper-case rule is skipped under UpperNotAllowed, where MustUpperVisibility
                // collapses it. The lower-case rule below is likewise skipped under
                // LowerNotAllowed.
                if (AlphabeticalOptions != AlphabeticalOptionsEnum.UpperNotAllowed && MustUpper != null &&
                          MustUpper.Enable && MustUpper.Maximum < MustUpper.Minimum && MustUpper.Maximum != 0)
                {
                    return false;
                }
            
                if (AlphabeticalOptions != AlphabeticalOptionsEnum.LowerNotAllowed && MustLower != null &&
                          MustLower.Enable && MustLower.Maximum < MustLower.Minimum && MustLower.Maximum != 0)
                {
                    return false;
                }
            }

            // The numeric rule counts only while numbers are allowed, mirroring
            // IsNumersControlsEnabled.
            if (!DoNotAllowNumbers)
            {
                if (MustNumbers != null && MustNumbers.Enable && MustNumbers.Maximum < MustNumbers.Minimum &&
                    MustNumbers.Maximum != 0)
                {
                    return false;
                }
            }

            // Special-character checks apply only while special characters are allowed, mirroring
            // IsSpecialControlsEnabled.
            if (!DoNotAllowSpecialChars)
            {
                if (MustSymbols != null && MustSymbols.Enable && MustSymbols.Maximum < MustSymbols.Minimum &&
                    MustSymbols.Maximum != 0)
                {
                    return false;
                }
                // Choosing a custom symbol set requires at least one non-whitespace character. A
                // null, empty or blank set disables OK.
                if (UseSpecialSymbolsSet && string.IsNullOrWhiteSpace(SpecialSymbolsSet))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
