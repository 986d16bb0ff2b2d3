/*
 * Backs a modal dialog that edits one generation-expression rule for a named property. The
 * constructor either parses an incoming XML rule or builds a default one, and each setting
 * property reads and writes that one rule object directly. Tokens are held apart in TokensList as
 * row view models and are written back into the rule only when OK runs, which also composes a
 * readable DisplayName. Adding or editing a token opens a nested TokenEditDlg owned by the same
 * window, and the clipboard commands exchange the rule as XML. After the dialog closes, the caller
 * gets the result from GetExpressionHolder: the rule's XML, or an empty string if the rule was
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManagerUI.View;

namespace Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder
{
    internal class ExpressionBuilderViewModel : VMBase
    {
        #region Variables

        /// <summary>
        /// Set only by DropRuleCommand. It lets a dialog that closed with a true result still tell
        /// the caller to remove the rule, because GetExpressionHolder then returns an empty string.
        /// </summary>
        private bool _dropRule;
        private string _initExpr;

        #endregion Variables

        #region Private members

        /// <summary>
        /// The rule being edited. The constructor always sets it, through FromXml or
        /// SetDefaultRule, because every setting property dereferences it without a null check.
        /// </summary>
        private GenerationExpresionRule ResultExpression { get; set; }
        /// <summary>
        /// Commands set DialogResult on this window and close it. WPF allows setting DialogResult
        /// only on a window opened with ShowDialog.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Builds a blank rule with no tokens and a 20-character limit that starts switched off. It
        /// then adjusts the defaults from the constructor arguments, so it must run after
        /// ConstuctedPropertyName and AppendPSParamterName are assigned.
        /// </summary>
        private void SetDefaultRule()
        {
            var res = new GenerationExpresionRule
                      {
                          Tokens             = new List<GenerationToken>(),
                          TokenJoinMethod    = TokenJoinMethods.Explicit,
                          JoinChar           = string.Empty,
                          DisplayName        = string.Empty,
                          CaseOperation      = CaseConversion.None,
                          ExcludeCharAction  = ExcludeChars.None,
                          ExcludeCharsString = "",
                          MaxLength          = 20,
                          LimitLength        = false,
                          Tag                = string.Empty,
                          UseRemapChars      = false,
                          RemapCharsString   = "ä>a,Ä>A,ö>o,Ö>o,ü>u,Ü>U,ß>ss"
                      };

            // Assigned before the adjustments below, because they write through ResultExpression.
            ResultExpression = res;

            // A non-blank parameter name turns on the appended tail by default. ShowAppendPSString
            // uses the same test to show the option.
            if (!string.IsNullOrWhiteSpace(AppendPSParamterName))
            {
                ResultExpression.AddPSTailFormProperty = true;
                ResultExpression.PSTailFormProperty    = AppendPSParamterName;
            }

            // A case-insensitive substring match, so both "sAMAccountName" and "SamAccountName"
            // get the 20-character limit, the eccentric-character filter and upper case.
            if ((ConstuctedPropertyName != null) && (ConstuctedPropertyName.IndexOf("samaccountname", StringComparison.OrdinalIgnoreCase) != -1))
            {
                ResultExpression.LimitLength      = true;
                ResultExpression.ExcludeCharAction = ExcludeChars.EccentricChars;
                ResultExpression.CaseOperation     = CaseConversion.MakeUpper;
            }

            // This check runs after the sAMAccountName one. A name containing both substrings
            // therefore ends up lower case, while keeping the length limit the first check set.
            if ((ConstuctedPropertyName != null) && (ConstuctedPropertyName.IndexOf("userprincipalname", StringComparison.OrdinalIgnoreCase) != -1))
            {
                ResultExpression.ExcludeCharAction = ExcludeChars.EccentricChars;
                ResultExpression.CaseOperation     = CaseConversion.MakeLower;
            }
        }

        public string ConstuctedPropertyName { get; set; }

        public string AppendPSParamterName { get; set; }

        #endregion Private members

        #region Constructors

        private List<string> _possibleProperties = new List<string>();

        /// <summary>
        /// possibleProperties is a single comma-separated string. initExpr is either rule XML or
        /// anything else, and anything else yields a default rule.
        /// </summary>
        public ExpressionBuilderViewModel(Window parentWindow, string initExpr, string possibleProperties, string constuctedPropertyName, string appendPSParamterName)
        {
            TokensList              = new ObservableCollection<ExprTokenViewModel>();
            ConstuctedPropertyName  = constuctedPropertyName;
            AppendPSParamterName    = appendPSParamterName;
            Hwnd                    = parentWindow;
            _initExpr               = initExpr;

            // Split does not trim, so "mail, sn" gives "mail" and " sn" with a leading space.
            // Blank input leaves the list empty.
            if (!string.IsNullOrWhiteSpace(possibleProperties))
            {
                _possibleProperties = possibleProperties.Split(',').ToList();
            }

            // Ordinal order puts upper-case letters before lower-case ones. For example, "Zip"
            // sorts ahead of "city".
            _possibleProperties.Sort((x, y) => string.Compare(x, y, StringComparison.Ordinal));

            // A null initExpr makes IndexOf throw. The catch then falls back to the default rule,
            // as it does when FromXml rejects the text.
            try
            {
                // Only an opening tag followed by a space (one that has attributes) or a
                // self-closing empty element counts as rule XML. A bare
                // "<GenerationExpresionRule>" matches neither and gets the default rule.
                if ((initExpr.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1) ||
                    (initExpr.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                {
                    ResultExpression = GenerationExpresionRule.FromXml(initExpr);

                    foreach (var token in ResultExpression.Tokens)
                    {
                        TokensList.Add(new ExprTokenViewModel(this, token));

                        // Properties that loaded tokens refer to are appended after the sort, so
                        // they sit unsorted at the end. They remain selectable even if the caller
                        // did not offer them.
                        if ((token.Type == TokenType.Property) && (!_possibleProperties.Contains(token.Property)))
                        {
                            _possibleProperties.Add(token.Property);
                        }
                    }
                }
                else
                {
                    SetDefaultRule();
                }
            }
            catch
            {
                SetDefaultRule();
            }
        }

        #endregion Constructors

        #region Form members

        /// <summary>
        /// Returns the live list itself rather than a copy, so additions made during loading or
        /// pasting show up here.
        /// </summary>
        public List<string> AvaliableProperties => _possibleProperties;

        /// <summary>
        /// For example, "Expression Builder: sAMAccountName". A null name leaves only "Expression
        /// Builder: ".
        /// </summary>
        public string Caption => string.Format("Expression Builder: {0}", ConstuctedPropertyName);

        private void AddProperty(string str)
        {
            if ((AvaliableProperties != null) && (!AvaliableProperties.Contains(str)))
            {
                AvaliableProperties.Add(str);
            }
        }

        public ObservableCollection<ExprTokenViewModel> TokensList { get; set; }

        /// <summary>
        /// Raises a change with an empty name on every row so that each row re-reads its display.
        /// AddCommand calls it after appending a token.
        /// </summary>
        public void UpdateTokensList()
        {
            foreach (var item in TokensList)
            {
                item.Notify("");
            }
        }

        public bool UseRemapChars
        {
            get => ResultExpression.UseRemapChars;
            set
            {
                ResultExpression.UseRemapChars = value;
                Notify(() => UseRemapChars);
            }
        }

        public string RemapCharsString
        {
            get => ResultExpression.RemapCharsString;
            set
            {
                ResultExpression.RemapCharsString = value;
                Notify("RemapCharsString");
            }
        }

        public CaseConversion CaseConversion
        {
            get => ResultExpression.CaseOperation;
            set
            {
                ResultExpression.CaseOperation = value;
                Notify("CaseConversion");
            }
        }

        public ExcludeChars ExcludeCharAction
        {
            get => ResultExpression.ExcludeCharAction;
            set
            {
                ResultExpression.ExcludeCharAction = value;
                Notify("ExcludeCharAction");
            }
        }

        public string ExcludeCharsString
        {
            get => ResultExpression.ExcludeCharsString;
            set
            {
                ResultExpression.ExcludeCharsString = value;
                Notify("ExcludeCharsString");
            }
        }

        public string ExcludeAdditionalString
        {
            get => ResultExpression.ExcludeAdditionalString;
            set
            {
                ResultExpression.ExcludeAdditionalString = value;
                Notify("ExcludeAdditionalString");
            }
        }

        public bool ExcludeAdditional
        {
            get => ResultExpression.ExcludeAdditional;
            set
            {
                ResultExpression.ExcludeAdditional = value;
                Notify("ExcludeAdditional");
            }
        }

        public bool LimitLength
        {
            get => ResultExpression.LimitLength;
            set
            {
                ResultExpression.LimitLength = value;
                Notify("LimitLength");
            }
        }

        /// <summary>
        /// Exposes the rule's MaxLength under a different name. The limit is applied only while
        /// LimitLength is true.
        /// </summary>
        public int LenLength
        {
            get => ResultExpression.MaxLength;
            set
            {
                ResultExpression.MaxLength = value;
                Notify("LenLength");
            }
        }

        public string JoinChar
        {
            get => ResultExpression.JoinChar;
            set
            {
                ResultExpression.JoinChar = value;
                Notify("JoinChar");
            }
        }

        public TokenJoinMethods JoinMethod
        {
            get => ResultExpression.TokenJoinMethod;
            set
            {
                ResultExpression.TokenJoinMethod = value;
                Notify("JoinMethod");
            }
        }

        /// <summary>
        /// The caller invokes this after the dialog has closed. The tag is stored on the rule even
        /// when the rule was dropped. The result does not depend on DialogResult: after Cancel, it
        /// still returns the XML of whatever the setters changed, since they write straight into
        /// the rule.
        /// </summary>
        public string GetExpressionHolder(string tag)
        {
            ResultExpression.Tag = tag;

            if (!_dropRule)
            {
                return ResultExpression.ToXml();
            }
            return string.Empty;
        }

        #endregion Form members

        #region Command members

        /// <summary>
        /// Closes with a false result. Changes already made through the setting properties stay on
        /// ResultExpression, so the caller must check the dialog result.
        /// </summary>
        public ICommand CancelCommand => new RCommand(() =>
                                                      {
                                                          Hwnd.DialogResult = false;
                                                          Hwnd.Close();
                                                      },
                                                      () => true);

        /// <summary>
        /// Closes with a true result but marks the rule as dropped, so GetExpressionHolder returns
        /// an empty string instead of XML.
        /// </summary>
        public ICommand DropRuleCommand => new RCommand(() =>
                                                        {
                                                            _dropRule         = true;
                                                            Hwnd.DialogResult = true;
                                                            Hwnd.Close();
                                                        },
                                                        () => true);

        /// <summary>
        /// Enabled only while at least one token is listed. Failures go to the trace log only, and
        /// no message is shown to the user.
        /// </summary>
        public ICommand CopyToClipboard => new RCommand(() =>
                                                        {
                                                            try
                                                            {
                                                                // a copy with the tokens on screen; ResultExpression takes them only on OK
                                                                var copy = GenerationExpresionRule.FromXml(ResultExpression.ToXml());
                                                                copy.Tokens = TokensList.Select(t => t.Token).ToList();
                                                                Clipboard.SetText(copy.ToXml());
                                                                FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Success, Properties.Resources.MessageBoxCaption, Properties.Resources.OperationCompleteSuccessfully);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                PM.GetLog().Trace(ex, "CopyToClipboard");
                                                            }
                                                        },
                                                        () => ((TokensList != null) && (TokensList.Count > 0)));

        /// <summary>
        /// Serves as the paste command's can-execute check. It is true when clipboard text contains
        /// either form of the rule's root tag. A clipboard access exception is logged and treated
        /// as nothing to paste.
        /// </summary>
        private bool CanPasteFromClipboard()
        {
            try
            {
                if (Clipboard.ContainsText(TextDataFormat.Text) || Clipboard.ContainsText(TextDataFormat.UnicodeText))
                {
                    return (Clipboard.GetText().IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1) || (!(Clipboard.GetText().IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) == -1));
                }
            }
            catch (Exception ex)
            {
                PM.GetLog().Trace(ex, "CanPasteFromClipboard");
            }

            return false;
        }

        /// <summary>
        /// Replaces both the rule settings and the token list with the pasted rule, then re-adds
        /// any unknown property names, as the constructor does.
        /// </summary>
        public ICommand PasteFromClipboard => new RCommand(() =>
                                                           {
                                                               try
                                                               {
                                                                   var gg = ResultExpression.ToXml();

                                                                   var str = Clipboard.GetText();

                                                                   // Blank text, or text without either root-tag form,
                                                                   // changes nothing. Non-blank text without the tag
                                                                   // still raises the change notification below.
                                                                   if (!string.IsNullOrWhiteSpace(str))
                                                                   {
                                                                       if ((str.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1) ||
                                                                           (str.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                                                                       {
                                                                           // The list is cleared before parsing. If FromXml
                                                                           // throws, the token list is left empty while the
                                                                           // previous rule settings remain, and the error box
                                                                           // appears.
                                                                           TokensList.Clear();
                                                                           ResultExpression = GenerationExpresionRule.FromXml(str);

                                                                           foreach (var token in ResultExpression.Tokens)
                                                                           {
                                                                               TokensList.Add(new ExprTokenViewModel(this, token));

                                                                               if ((token.Type == TokenType.Property) && (!_possibleProperties.Contains(token.Property)))
                                                                               {
                                                                                   _possibleProperties.Add(token.Property);
                                                                               }
                                                                           }
                                                                       }

                                                                       // An empty name is passed to Notify instead of a
                                                                       // single property, because every rule-backed setting
                                                                       // may have changed with the new rule.
                                                                       Notify("");
                                                                   }
                                                               }
                                                               catch (Exception ex)
                                                               {
                                                                   FlatMessageBoxViewModel.Show(Hwnd, MessageBoxType.Error, Properties.Resources.MessageBoxCaption, "Wrong data format.");
                                                                   PM.GetLog().Trace(ex, "CopyToClipboard");
                                                               }
                                                           },
                                                           CanPasteFromClipboard);

        public bool IsAppendPSString
        {
            get => ResultExpression.AddPSTailFormProperty;
            set
            {
                ResultExpression.AddPSTailFormProperty = value;
                Notify("IsAppendPSString");
            }
        }

        /// <summary>
        /// Hides the append option unless a non-blank parameter name was passed in, which is the
        /// same condition SetDefaultRule uses.
        /// </summary>
        public Visibility ShowAppendPSString
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AppendPSParamterName))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public string AppendPSString
        {
            get => ResultExpression.PSTailFormProperty;
            set
            {
                ResultExpression.PSTailFormProperty = value;
                Notify("IsAppendPSString");
            }
        }

        /// <summary>
        /// Opens the token editor, owned by this dialog, on the row's current token. The row takes
        /// the edited token only when the editor returns true; otherwise the row is left as it was.
        /// </summary>
        public void ChangeToken(ExprTokenViewModel item)
        {
            var curItem = item;

            var dlgEditToken = new TokenEditDlg();
            dlgEditToken.Owner = Hwnd;

            var dlg = new EditTokenViewModel(this, curItem.Token)
                      {
                          Hwnd = dlgEditToken
                      };

            dlgEditToken.DataContext = dlg;

            if (dlgEditToken.ShowDialog() == true)
            {
                curItem.Token = dlg.Token;

                Notify("");
            }
        }

        /// <summary>
        /// Removes the row only. ResultExpression.Tokens is rebuilt from the remaining rows when OK
        /// runs.
        /// </summary>
        public void DeleteToken(ExprTokenViewModel item)
        {
            TokensList.Remove(item);

            Notify("");
        }

        /// <summary>
        /// Opens the token editor on a new property token that takes the first character
        /// (CharsNumber 1). It starts from the first entry in the available-property list, or an
        /// empty name if the list is empty. The row is appended only if the editor returns true.
        /// </summary>
        public ICommand AddCommand => new RCommand(() =>
                                                   {
                                                       var dlgEditToken = new TokenEditDlg();

                                                       var newToken = new GenerationToken
                                                                      {
                                                                          Type            = TokenType.Property,
                                                                          Property        = _possibleProperties.Count > 0 ? _possibleProperties[0] : string.Empty,
                                                                          Operation       = TokenOperation.First,
                                                                          Condition       = TokenCondition.None,
                                                                          AppendTextCondition = TokenCondition.None,
                                                                          TailText        = string.Empty,
                                                                          CaseOperation   = CaseConversion.None,
                                                                          ExcludeCharAction = ExcludeChars.None,
                                                                          ExcludeAdditional = false,
                                                                          ExcludeAdditionalString = string.Empty,
                                                                          ExcludeCharsString = string.Empty,
                                                                          AppendText      = false,
                                                                          CharsNumber     = 1,
                                                                          AppendPropertiesConditionList = new List<string>(),
                                                                          PropertiesConditionList = new List<string>(),
                                                                          Text            = string.Empty
                                                                      };

                                                       var dlg = new EditTokenViewModel(this, newToken)
                                                                 {
                                                                     Hwnd = dlgEditToken
                                                                 };

                                                       dlgEditToken.Owner = Hwnd;

                                                       dlgEditToken.DataContext = dlg;

                                                       if (dlgEditToken.ShowDialog() == true)
                                                       {
                                                           TokensList.Add(new ExprTokenViewModel(this, dlg.Token));
                                                           UpdateTokensList();
                                                       }
                                                   },
                                                   () => true);

        /// <summary>
        /// Rebuilds the rule's tokens from the rows in display order, then composes DisplayName.
        /// For example, tokens shown as "givenName" and "sn" with WithSpace, MakeUpper and
        /// LimitLength at 20 give "givenName + ' ' + sn [Uppercase] (max 20)".
        /// </summary>
        public ICommand OKCommand => new RCommand(() =>
                                                  {
                                                      ResultExpression.Tokens = new List<GenerationToken>();

                                                      var names = new List<string>();

                                                      foreach (var item in TokensList)
                                                      {
                                                          names.Add(item.GetDisplayName(false));

                                                          ResultExpression.Tokens.Add(item.Token);
                                                      }

                                                      // Explicit, and any join method not listed below,
                                                      // keeps the plain " + " separator between token
                                                      // names.
                                                      var joinCh = " + ";

                                                      switch (ResultExpression.TokenJoinMethod)
                                                      {
                                                          case TokenJoinMethods.WithSpace:
                                                              joinCh = " + ' ' + ";
                                                              break;

                                                          // The custom character is quoted inline. With
                                                          // JoinChar "." the separator becomes " + '.' + ".
                                                          case TokenJoinMethods.CustomChar:
                                                              joinCh = $" + '{ResultExpression.JoinChar}' + ";
                                                              break;
                                                      }

                                                      ResultExpression.DisplayName = string.Join(joinCh, names);

                                                      if (ResultExpression.CaseOperation != CaseConversion.None)
                                                      {
                                                          ResultExpression.DisplayName += " ";
                                                          // Any case operation other than None and MakeUpper
                                                          // is labelled "[Lowercase]".
                                                          ResultExpression.DisplayName += (ResultExpression.CaseOperation == CaseConversion.MakeUpper) ? "[Uppercase]" : "[Lowercase]";
                                                      }

                                                      // The tail is named only when it is both enabled and
                                                      // non-blank. Otherwise the flag stays on the rule
                                                      // but does not appear in DisplayName.
                                                      if (ResultExpression.AddPSTailFormProperty && (!string.IsNullOrWhiteSpace(ResultExpression.PSTailFormProperty)))
                                                      {
                                                          ResultExpression.DisplayName += $" + {ResultExpression.PSTailFormProperty}";
                                                      }

                                                      if (LimitLength)
                                                      {
                                                          ResultExpression.DisplayName += $" (max {ResultExpression.MaxLength})";
                                                      }

                                                      Hwnd.DialogResult = true;
                                                      Hwnd.Close();
                                                  },
                                                  OKCommandEnabled);

        /// <summary>
        /// Serves as OK's can-execute check. It requires at least one token, a join character when
        /// the join method is CustomChar, and a character string when the exclusion mode is Custom.
        /// In EccentricChars mode, when the additional exclusion is switched on, it also requires a
        /// non-blank additional string.
        /// </summary>
        private bool OKCommandEnabled()
        {
            if (TokensList.Count == 0)
            {
                return false;
            }

            if ((ResultExpression.TokenJoinMethod == TokenJoinMethods.CustomChar) && (string.IsNullOrWhiteSpace(ResultExpression.JoinChar)))
            {
                return false;
            }

            if ((ResultExpression.ExcludeCharAction == ExcludeChars.Custom) && (string.IsNullOrWhiteSpace(ResultExpression.ExcludeCharsString)))
            {
                return false;
            }

            if ((ResultExpression.ExcludeCharAction == ExcludeChars.EccentricChars) && (ResultExpression.ExcludeAdditional) && (string.IsNullOrWhiteSpace(ResultExpression.ExcludeAdditionalString)))
            {
                return false;
            }

            return true;
        }

        #endregion Command members
    }
}
