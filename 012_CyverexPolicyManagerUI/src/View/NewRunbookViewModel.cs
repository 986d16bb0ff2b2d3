using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;

namespace Cyverex.PolicyManagerUI.View
{
    /// <summary>
    /// A new runbook: its name, description and the label its results carry; the caller builds the rule from them.
    /// </summary>
    public class NewRunbookViewModel : VMBase
    {
        private string _ruleName;

        public Window Hwnd { get; set; }

        public string RuleName
        {
            get { return _ruleName; }
            set
            {
                _ruleName = value;
                Notify(() => RuleName);
            }
        }

        public string RuleDescription { get; set; }

        public string ResultLabel { get; set; }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () => !string.IsNullOrWhiteSpace(RuleName));
            }
        }
    }
}
