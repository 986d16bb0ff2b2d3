/*
 * Turns a password policy stored as XML in InitValue into bullet-point sentences for display, and
 * opens a dialog to edit that policy. PolicyRecords parses InitValue on every read and adds one
 * line for each active rule, in a fixed order: length and letters, digits, special characters,
 * patterns, then history. ConfigureCommand parses the same XML, or falls back to a default policy,
 * and shows the editor owned by Hwnd. When the dialog ends with OK, it writes the new XML to both
 * SelectedItemsXml and InitValue, then raises a change for PolicyRecords so the bound list is
 * rebuilt from the new policy.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.PasswordPolicy;
using Cyverex.PolicyManagerUI.Dialogs;
using Cyverex.PolicyManagerUI.Dialogs.PasswordPolicy;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
	public  class PasswordPolicyControlVM : System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Owner window for the policy dialog opened by ConfigureCommand.
		/// </summary>
		public Window Hwnd { get; set; }
		public  event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copies the event to a local before the null check, so a handler removed in between
		/// cannot cause a null call.
		/// </summary>
		void OnNotifyPropertyChanged(string propertyName)
		{
			var eh = PropertyChanged;
			if (eh != null)
			{
				eh(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Input policy XML, read by both PolicyRecords and ConfigureCommand. Setting it raises no
		/// notification; after a dialog edit, ConfigureCommand raises the PolicyRecords change
		/// itself.
		/// </summary>
		public string InitValue { get; set; }
		public PasswordPolicyControlVM()
		{

		}

		/// <summary>
		/// Returns a new list on every read, with no caching. A blank InitValue or a disabled
		/// policy gives the single line "&lt;Not Configured&gt;".
		/// </summary>
		public List<string> PolicyRecords
		{
			get
			{
                List<string> lst = new List<string>();

                if (string.IsNullOrWhiteSpace(InitValue))
                {
                    lst.Add("● <Not Configured>");
                    return lst;
                }
                try
                {
                    var policy = PasswordPolicy.FromXml(InitValue);
                    if (policy.Enabled == false)
                    {
                        lst.Add("● <Not Configured>");
                        return lst;
                    }
                    if (policy.LengthAlphaNumericSettings != null)
                    {
                        // A MaxLength of 1 or more prints both bounds, and 0 or less counts as
                        // having no maximum. For example, min 8 with max 0 gives "Minimum length:
                        // 8.".
                        if (policy.LengthAlphaNumericSettings.MaxLength >= 1)
                            lst.Add(string.Format("● Minimum length: {0} | Maximum length: {1}.",
                                                  policy.LengthAlphaNumericSettings.MinLength,
                                                  policy.LengthAlphaNumericSettings.MaxLength));
                        else
                            lst.Add(string.Format("● Minimum length: {0}.",
                                                  policy.LengthAlphaNumericSettings.MinLength));

                        var alphaOption = policy.LengthAlphaNumericSettings.AlphabeticalOptions;
                        // Only these four options add a line; any other value adds nothing for
                        // letter case.
                        switch (alphaOption)
                        {
                            case AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter:
                                lst.Add("● Do not allow Alphabetic characters.");
                                break;
                            case AlphabeticalOptionsEnum.ForceMixedCase:
                                lst.Add("● Alphabetic characters must include lowercase and uppercase.");
                                break;

                            case AlphabeticalOptionsEnum.LowerNotAllowed:
                                lst.Add("● Do not allow Lowercase.");
                                break;
                            case AlphabeticalOptionsEnum.UpperNotAllowed:
                                lst.Add("● Do not allow Uppercase.");
                                break;
                        }
                        

                        var temp = policy.LengthAlphaNumericSettings.MustCharacters;
                        // The general letter requirement is skipped when letters are not allowed
                        // at all. Like the other ranges, it shows a maximum only when that value
                        // is 1 or more.
                        if (temp != null && (temp.Enable && alphaOption != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter))
                        {
                            if (temp.Maximum >= 1)
                                lst.Add(string.Format("● Require alphabetic characters Minimum: {0} | Maximum : {1}.",
                                                      temp.Minimum, temp.Maximum));
                            else
                                lst.Add(string.Format("● Require alphabetic characters Minimum: {0}.", temp.Minimum));
                        }


                        temp = policy.LengthAlphaNumericSettings.MustUppercaseCharacters;
                        // The uppercase requirement is hidden when uppercase letters, or all
                        // letters, are not allowed, so the list never shows rules that conflict.
                        if (temp != null && (temp.Enable && alphaOption != AlphabeticalOptionsEnum.UpperNotAllowed &&
                                             alphaOption != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter))
                        {
                            if (temp.Maximum >= 1)
                                lst.Add(string.Format(
                                    "● Require Uppercase alphabetic characters Minimum: {0} | Maximum : {1}.",
                                    temp.Minimum, temp.Maximum));
                            else
                                lst.Add(string.Format("● Require Uppercase alphabetic characters Minimum: {0}.",
                                                      temp.Minimum));
                        }

                        temp = policy.LengthAlphaNumericSettings.MustLowercaseCharacters;
                        // Same rule as for uppercase, checked against the lowercase and no-letters
                        // options.
                        if (temp != null && (temp.Enable && alphaOption != AlphabeticalOptionsEnum.LowerNotAllowed &&
                                             alphaOption != AlphabeticalOptionsEnum.DoNotAllowAnyAlphaCharacter))
                        {
                            if (temp.Maximum >= 1)
                                lst.Add(string.Format(
                                    "● Require Lowercase alphabetic characters Minimum: {0} | Maximum : {1}.",
                                    temp.Minimum, temp.Maximum));
                            else
                                lst.Add(string.Format("● Require Lowercase alphabetic characters Minimum: {0}.",
                                                      temp.Minimum));
                        }

                        // Not allowing numbers takes priority: when it is set, the numeric
                        // minimum/maximum and the begin and end rules are not listed, even if they
                        // are enabled.
                        if (policy.LengthAlphaNumericSettings.DoNotAllowNumbers)
                        {
                            lst.Add("● Do not allow Numeric characters.");
                        }
                        else
                        {
                            temp = policy.LengthAlphaNumericSettings.MustNumbers;
                            if (temp != null && (temp.Enable))
                            {
                                if (temp.Maximum >= 1)
                                    lst.Add(string.Format("● Require numeric characters Minimum: {0} | Maximum : {1}.",
                                                          temp.Minimum, temp.Maximum));
                                else
                                    lst.Add(string.Format("● Require numeric characters Minimum: {0}.",
                                                          temp.Minimum));
                            }
                            if (policy.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheBegining)
                                lst.Add("● Must not begin with a numeric character.");

                            if (policy.LengthAlphaNumericSettings.DoNotAllowNumbersAtTheEnd)
                                lst.Add("● Must not end with a numeric character.");
                        }

                    }

                    if (policy.SpecialCharactersSettings != null)
                    {
                        // Same priority as for numbers: not allowing special characters hides
                        // every other special-character line.
                        if (policy.SpecialCharactersSettings.DoNotAllowSpecialChars)
                        {
                            lst.Add("● Do not allow special characters.");
                        }
                        else
                        {
                            
                            var temp = policy.SpecialCharactersSettings.MustSymbols;
                            if (temp != null && (temp.Enable))
                            {
                                if (temp.Maximum >= 1)
                                    lst.Add(string.Format("● Require special characters Minimum: {0} | Maximum : {1}.",
                                                          temp.Minimum, temp.Maximum));
                                else
                                    lst.Add(string.Format("● Require special characters Minimum: {0}.",
                                                          temp.Minimum));
                            }

                            if (policy.SpecialCharactersSettings.DoNotAllowAtBegining)
                                lst.Add("● Must not begin with a special character.");

                            if (policy.SpecialCharactersSettings.DoNotAllowAtEnd)
                                lst.Add("● Must not end with a special character.");

                            // The symbol set is listed only when the flag is on and the set is not
                            // blank. Spaces are replaced by the word "space" so they can be seen;
                            // for example "! @" shows as "!space@".
                            if (policy.SpecialCharactersSettings.UseSpecialSymbolsSet && string.IsNullOrWhiteSpace(policy.SpecialCharactersSettings.SpecialSymbolsSet) == false)
                            {
                                lst.Add(string.Format("● Use only these special characters: {0} .", policy.SpecialCharactersSettings.SpecialSymbolsSet.Replace(" ","space")));
                            }
                        }
                    }
                    if (policy.PatternsSettings != null)
                    {
                        var temp = policy.PatternsSettings;
                        if (temp.DoNotAllowFullName)
                            lst.Add("● Prevent any part of user's full name.");

                        if (temp.DoNotAllowUserId)
                            if (temp.MaxLengthUserId != 0)
                                lst.Add(string.Format(
                                    "● Prevent sequence of UserID characters in password. No more than {0} sequential characters from UserID.",
                                    temp.MaxLengthUserId));
                            else
                                lst.Add(string.Format("● Prevent sequence of UserID characters in password."));

                        // The repeat, pattern and sequence counts are printed as stored, with no
                        // range check.
                        if (temp.DoNotAllowRepeatingChars)
                            lst.Add(string.Format("● Prevent repeating characters. No more than {0} repeating characters.",
                                                  temp.CountRepeatingChars));

                        if (temp.DoNotAllowRepeatingPattern)
                            lst.Add(string.Format("● Prevent repeating patterns. No more than {0} characters in a patterns.",
                                                  temp.CountRepeatingPattern));

                        if (temp.DoNotAllowRepeatingSequences)
                            lst.Add(string.Format("● Prevent repeating sequences. No more than {0} sequential characters sequences.",
                                                  temp.CountRepeatingSequences));

                        if (temp.DoNotAllowRepeatingPalindromes)
                            lst.Add("● Prevent palindromes.");

                        if (temp.ExcludeSimilarCharacters)
                            lst.Add("● Exclude similar characters in generated passwords.");

                    }
                    if (policy.PasswordHistorySettings != null)
                    {
                        var temp = policy.PasswordHistorySettings;
                        // Each history rule shows only when its own enable flag is set, whatever
                        // its number holds.
                        if (temp.EnableNumberRemembered)
                            lst.Add(string.Format("● Prevent use of previous passwords. Reject previous {0} passwords.",
                                                  temp.NumberRemembered));
                        if (temp.EnablePasswordAge)
                            lst.Add(string.Format("● Minimum password age in days: {0}.",
                                                  temp.PasswordAgeDays));

                    }





                }
                catch (Exception ex)
                {
                    // The failure is logged, and the list is returned with the lines added before
                    // the error, possibly none.
                    PM.GetLog().Trace(ex, "PolicyRecords>>");
                }
                
                return lst;

			}
		}

	    /// <summary>
	    /// The policy XML after editing. It changes only when the dialog ends with OK.
	    /// </summary>
	    public string SelectedItemsXml
	    {
	        get { return _selectedItemsXml; }
	        set { _selectedItemsXml = value; OnNotifyPropertyChanged("SelectedItemsXml"); }
	    }

	    /// <summary>
	    /// Each read creates a new command. Its can-execute check always returns true, so the
	    /// button is never disabled.
	    /// </summary>
	    public ICommand ConfigureCommand
		{
			get
			{
				return new RCommand(() =>
                {
                    PasswordPolicy obj = null;

                    if (!string.IsNullOrWhiteSpace(InitValue))
                    {
                        try
                        {
                            // A parse failure is logged and then handled below by falling back to
                            // the default policy, so the dialog always opens.
                            obj = PasswordPolicy.FromXml(InitValue);
                        }
                        catch (Exception ex)
                        {
                            PM.GetLog().Trace(ex, "ConfigureCommand>>");
                        }

                    }
                    if (obj == null)
                    {
                        obj = PasswordPolicy.GetDefault();
                    }
                    var form = new PasswordPolicyDlg();

                    // The dialog's view model gets the dialog as its Hwnd, and the dialog gets
                    // this control's window as its owner.
                    var vm = new PasswordPolicyDlgVM(obj) { Hwnd = form };
                    form.Owner = Hwnd;
                    form.DataContext = vm;
                    var ret = form.ShowDialog();
                    // ShowDialog returns a nullable bool, and only true counts as OK. False or
                    // null leaves InitValue and SelectedItemsXml unchanged.
                    if (ret == true)
                    {
                        SelectedItemsXml = vm.PasswordPolicyObject.ToXml();
                        // InitValue is copied from the new XML before the notification, so the
                        // next PolicyRecords read parses the edited policy and not the old one.
                        InitValue = SelectedItemsXml;
                        OnNotifyPropertyChanged("PolicyRecords");
                    }
                }
                , () => true);
			}
		}
	    private string _selectedItemsXml;
	}
}
