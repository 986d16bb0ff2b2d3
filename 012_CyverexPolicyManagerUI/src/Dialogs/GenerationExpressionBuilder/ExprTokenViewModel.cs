/*
 * Wraps one GenerationToken as a row in the expression builder's token list and lets that row act
 * on the parent view model. GetDisplayName turns the token's type, operation, tail text and
 * options into a short readable label. The commands move the row within the parent's TokensList by
 * swapping it with a neighbour, or hand it to the parent's ChangeToken and DeleteToken. Each
 * command then calls UpdateTokensList so the parent can refresh the list.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.GenerationExpresion;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.CommonUI.Dialogs;

namespace Cyverex.PolicyManagerUI.Dialogs.GenerationExpressionBuilder
{
    class ExprTokenViewModel : VMBase
    {
        /// <summary>
        /// The token this row describes; both the display text and the parent's ChangeToken and
        /// DeleteToken calls work from this row.
        /// </summary>
        GenerationToken _token;
        ExpressionBuilderViewModel _parent;

        /// <summary>
        /// Replacing the token raises a change for every property, so DisplayName and the other
        /// bindings refresh together.
        /// </summary>
        public GenerationToken Token
        {
            get
            {
                return _token;
            }
            set
            {
                _token = value;
                Notify("");
            }
        }

        public ExprTokenViewModel(ExpressionBuilderViewModel parent, GenerationToken token)
        {
            _parent = parent;
            _token = token;
        }


        /// <summary>
        /// Builds the label from a base part chosen by Type, plus bracketed markers added only when
        /// detalied is true. Example: a Property token "Name" with Operation Left, CharsNumber 3
        /// and tail "_x" gives "First 3 letters (Name + _x)". With detalied and MakeUpper it
        /// becomes "First 3 letters (Name + _x) [Uppercase]".
        /// </summary>
        public string GetDisplayName(bool detalied)
        {
            StringBuilder sb = new StringBuilder();

            if (Token.Type == TokenType.Property)
            {
                string propDisplayName = Token.Property;
                if (Token.AppendText)
                {
                    // Operator precedence groups the test as (AppendTextCondition != None) &
                    // detalied, so "[Condition]" is placed inside the parentheses only in the
                    // detailed form.
                    propDisplayName = string.Format("({0} + {1}{2})", Token.Property, Token.TailText, Token.AppendTextCondition != TokenCondition.None & detalied ? "[Condition]" : string.Empty);
                }
                // An Operation other than None, Left or Right adds no property text at all,
                // leaving only any markers added below.
                if (Token.Operation == TokenOperation.None)
                {
                    sb.Append(propDisplayName);
                }
                else if (Token.Operation == TokenOperation.Left)
                {
                    sb.Append(string.Format("First {0} {1} {2}", Token.CharsNumber, Token.CharsNumber == 1 ? "letter" : "letters", propDisplayName));
                }
                else if(Token.Operation == TokenOperation.Right)
                {
                    sb.Append(string.Format("Last {0} {1} {2}", Token.CharsNumber, Token.CharsNumber == 1 ? "letter" : "letters", propDisplayName));
                }
            }
            else if (Token.Type == TokenType.Text)
            {
                sb.Append(Token.Text);
            }
            else if (Token.Type == TokenType.Random)
            {
                // CharsNumber drives singular or plural, e.g. 1 gives "1 random letter" and 8
                // gives "8 random letters".
                sb.Append(string.Format("{0} random {1}", Token.CharsNumber, Token.CharsNumber == 1 ? "letter" : "letters"));
            }
            else
            {
                sb.Append("<Not Configured>");
            }

            // The markers are always added in the same order (case, exclude, condition), each
            // preceded by a space.
            if (detalied && Token.CaseOperation != CaseConversion.None)
            {
                sb.Append(" ");
                sb.Append(Token.CaseOperation ==  CaseConversion.MakeUpper ? "[Uppercase]" : "[Lowercase]");
            }

            if (detalied && Token.ExcludeCharAction != ExcludeChars.None)
            {
                sb.Append(" ");
                sb.Append("[Exclude]");
            }


            if (detalied && Token.Condition != TokenCondition.None)
            {
                sb.Append(" ");
                sb.Append("[Condition]");
            }

            return sb.ToString();
        }

        public string DisplayName
        {
            get
            {
                return GetDisplayName(true);
            }
        }

        /// <summary>
        /// Visible for every row except the last one, so the "followed by" link appears only
        /// between tokens; an empty list also hides it.
        /// </summary>
        public Visibility ShowFollowedBy 
        {
            get
            {
                if (_parent.TokensList.Count > 0 && _parent.TokensList[_parent.TokensList.Count - 1] != this)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Swaps this row with the one above through index assignment on the parent's list; it is
        /// enabled only when there are at least two rows and this row is not first.
        /// </summary>
        public ICommand UpCommand
        {
            get
            {
                return new RCommand(
                    () => 
                    {
                        var index = _parent.TokensList.IndexOf(this);
                        if (index > 0)
                        {
                            var prevToken = _parent.TokensList[index - 1];

                            _parent.TokensList[index - 1] = this;
                            _parent.TokensList[index] = prevToken;
                        }
                        // UpdateTokensList runs even when no swap happened.
                        _parent.UpdateTokensList();
                    },
                    () => (_parent.TokensList.Count >= 2 && _parent.TokensList[0] != this));
            }
        }

        /// <summary>
        /// Mirror of UpCommand: swaps with the row below and is disabled for the last row.
        /// </summary>
        public ICommand DownCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        var index = _parent.TokensList.IndexOf(this);
                        if (index < _parent.TokensList.Count - 1)
                        {
                            var nextToken = _parent.TokensList[index + 1];

                            _parent.TokensList[index + 1] = this;
                            _parent.TokensList[index] = nextToken;
                        }
                        _parent.UpdateTokensList();
                    },
                    () => (_parent.TokensList.Count >= 2 && _parent.TokensList[_parent.TokensList.Count - 1] != this));
            }
        }

        /// <summary>
        /// Editing is delegated to the parent; the list refresh afterwards lets the row's label
        /// reflect the changed token.
        /// </summary>
        public ICommand ChangeCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        _parent.ChangeToken(this);
                        _parent.UpdateTokensList();
                    },
                    () => true);
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                return new RCommand(
                    () =>
                    {
                        // Only an explicit Yes deletes; closing or answering No leaves the list
                        // unchanged.
                        if (FlatMessageBoxViewModel.ShowQuestion(_parent.Hwnd, Resources.MessageBoxCaption, Resources.ConfirmDelete) != MessageBoxResult.Yes)
                            return;

                        _parent.DeleteToken(this);
                        _parent.UpdateTokensList();
                    },
                    () => true);
            }
        }
    }
}
