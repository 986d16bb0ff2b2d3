/*
 * View model for a text control that holds either directly entered text or a parameter ID standing
 * for the AU settings. The constructor picks the starting mode by comparing the parameter model's
 * initial value with that ID, ignoring case. SetFromPicker later updates mode and text from a
 * picked value, but only after Initialzed is set. FixedText gives the effective value, and setting
 * Mode or EnteredText raises change notifications for FixedText so bound views refresh.
 */
using Cyverex.PolicyManager.Common;
using System.ComponentModel;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    public class MultiLineAUCtrlVM : INotifyPropertyChanged
    {
        ParameterExtViewModel _pvModel;

        MultiLineAUEnum _mode;
        string _enteredtext;
        string _configXml;
        public string ValuePickerOption { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        public MultiLineAUEnum Mode
        {
            get => _mode;
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    OnNotifyPropertyChanged(nameof(this.Mode));
                    // FixedText depends on Mode, so its notification is raised as well.
                    OnNotifyPropertyChanged(nameof(this.FixedText));
                }
            }
        }

        void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string FixedText
        {
            // For example, in UseAUSettings mode with AuParamID "P" this yields "P" whatever text
            // was entered.
            get => this.Mode == MultiLineAUEnum.Direct ? this.EnteredText :
                                                         this.AuParamID;
        }


        public string AUlabel { get; set; }

        public string Directlabel { get; set; }

        public string AuParamID { get; set; }

        public bool Initialzed { get; set; }
       
        public MultiLineAUCtrlVM(ParameterExtViewModel pvModel, string paramId, string labelAu, string labelDirect)
        {
            this._pvModel = pvModel;
            this.AuParamID = paramId;
            this.AUlabel = labelAu;
            this.Directlabel = labelDirect;
            // An empty or whitespace initial value starts in Direct mode with empty text.
            if (!string.IsNullOrWhiteSpace(pvModel.InitValue))
            {
                if (string.Compare(pvModel.InitValue, paramId, ignoreCase: true) == 0)
                {
                    this.Mode = MultiLineAUEnum.UseAUSettings;
                    this.EnteredText = string.Empty;
                }
                else
                {
                    this.Mode = MultiLineAUEnum.Direct;
                    this.EnteredText = pvModel.InitValue;
                }
            }
            else
            {
                this.Mode = MultiLineAUEnum.Direct;
                this.EnteredText = string.Empty;
            }
        }
        public void SetFromPicker(string strnewValue)
        {
            // Picker values that arrive before Initialzed is set are dropped.
            if (!this.Initialzed)
                return;
            if (this.FixedText != strnewValue)
            {
                // A value that starts with the ID and contains a semicolon has every occurrence of
                // the ID removed and outer semicolons and spaces trimmed, so "P; abc" becomes
                // "abc".
                if (strnewValue.StartsWith(AuParamID) && (strnewValue.IndexOf(";") != -1))
                {
                    strnewValue = strnewValue.Replace(AuParamID, string.Empty).Trim(new char[] { ';', ' ' });
                }
                if (strnewValue == AuParamID)
                {
                    // Writes the field directly, so Mode is only announced by the EnteredText
                    // setter below, and only if the text actually changes.
                    this._mode = MultiLineAUEnum.UseAUSettings;
                }
                else
                {
                    this._mode = MultiLineAUEnum.Direct;
                }
                this.EnteredText = strnewValue;
            }
        }
        public string EnteredText
        {
            get => _enteredtext;
            set
            {
                if (_enteredtext != value)
                {
                    _enteredtext = value;
                    OnNotifyPropertyChanged(nameof(this.EnteredText));
                    // Mode is announced here to cover changes made through the field in
                    // SetFromPicker.
                    this.OnNotifyPropertyChanged(nameof(this.Mode));
                    this.OnNotifyPropertyChanged(nameof(this.FixedText));
                }
            }
        }
        public string ConfigurationXml
        {
            get => _configXml;
            // A plain store that raises no change notification.
            set => this._configXml = value;
        }

    }
}
