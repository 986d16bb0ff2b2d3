/*
 * Holds the success and error message for a set of web actions, serializes them as XML attributes
 * and tells bindings when they change. When RootVM is set, each message change is passed to that
 * WebSettingsItem, and the edit and remove commands hand this node to it. Without RootVM, the node
 * only raises its own change notices.
 */
using Cyverex.CommonUI;
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Xml.Serialization;

namespace Cyverex.PolicyManagerUI
{
    public class CustomMessageNode : INotifyPropertyChanged
    {
        private string _webActions;

        /// <summary>
        /// XmlSerializer works only on public members, so these fields are written and read through
        /// the public properties below.
        /// </summary>
        [XmlIgnore]
        private string _successMessage;

        [XmlIgnore]
        private string _errorMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            // Copying the event to a local before the null check means a handler removed between
            // the check and the call cannot cause a null call.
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
        /// Changing WebActions only tells bindings; unlike the message properties, it does not call
        /// back into RootVM.
        /// </summary>
        public string WebActions
        {
            get
            {
                return _webActions;
            }
            set
            {
                _webActions = value;
                OnNotifyPropertyChanged("WebActions");
            }
        }

        [System.Xml.Serialization.XmlAttribute("SuccessMessage")]
        public string SuccessMessage
        {
            get
            {
                return _successMessage;
            }
            set
            {
                _successMessage = value;
                OnNotifyPropertyChanged("SuccessMessage");
                // Bindings are told before RootVM is updated, and RootVM receives the whole node,
                // which already holds the new value.
                if(RootVM != null)
                    RootVM.UpdateCustomMessageNode(this);
            }
        }

        [System.Xml.Serialization.XmlAttribute("ErrorMessage")]
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
                OnNotifyPropertyChanged("ErrorMessage");
                if (RootVM != null)
                    RootVM.UpdateCustomMessageNode(this);
            }
        }

        public ICommand EditCustomMessage
        {
            // Each read builds a new command. CanExecute always returns true, and Execute does
            // nothing while RootVM is null.
            get { return new RCommand(() =>
            {
                if (RootVM != null)
                    RootVM.EditCustomMessage(this);

            },
            () =>
            {
                return true;
            }); }
        }

        public ICommand RemoveCustomMessage
        {
            get
            {
                // Deletion is left to RootVM, which receives this node; with no RootVM the command
                // has no effect.
                return new RCommand(() =>
                {
                    if (RootVM != null)
                        RootVM.DeleteCustomMessage(this);

                },
                () =>
                {
                    return true;
                });
            }
        }
    }
}
