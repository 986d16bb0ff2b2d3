/*
 * Pairs a default string with a custom replacement text, keyed by Id and serialized as XML
 * attributes. It raises PropertyChanged when the custom text changes. When RootVM is set, each new
 * custom text is also passed to it through UpdateWebStrings.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Cyverex.PolicyManagerUI
{
    public class CustomTextNode : INotifyPropertyChanged
    {
        private string _custom;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public WebSettingsItem RootVM { get; set; }

        [XmlAttribute("Id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Default has no change notice, so only CustomText edits reach bindings and RootVM.
        /// </summary>
        [XmlAttribute("Default")]
        public string Default { get; set; }

        [XmlAttribute("CustomText")]
        public string CustomText
        {
            get
            {
                return _custom;
            }
            set
            {
                _custom = value;
                OnNotifyPropertyChanged("CustomText");
                // RootVM gets the whole node, so it can read both Id and the new text.
                if(RootVM != null)
                {
                    RootVM.UpdateWebStrings(this);
                }
            }
        }
    }
}
