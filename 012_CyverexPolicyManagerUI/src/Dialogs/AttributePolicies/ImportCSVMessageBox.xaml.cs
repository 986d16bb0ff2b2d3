/*
 * Holds the state for a CSV import result dialog and the window that shows it. The view model
 * raises a change notification from every property setter. Once the window has loaded, it asks its
 * view model to notify with an empty name so that its bindings refresh. The close button ends the
 * dialog with a negative result.
 */
using Cyverex.CommonUI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.AttributePolicies
{
    public class ImportCSVMessageBoxVM : VMBase
    {
        private string _title;
        private string _errorMessage;
        private bool _isSuccess;
        private bool _isError;
        /// <summary>
        /// The constructor creates this as an empty dictionary, so bindings see an empty dictionary
        /// rather than null until a caller assigns one.
        /// </summary>
        private Dictionary<string, int> _processedValues;

        public ImportCSVMessageBoxVM()
        {
            ProcessedValues = new Dictionary<string, int>();
            Title = "Daltator Administrator";
            ErrorMessage = String.Empty;
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                Notify(() => Title);
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                _errorMessage = value;
                Notify(() => ErrorMessage);
            }
        }

        public bool IsSuccess
        {
            get
            {
                return _isSuccess;
            }
            set
            {
                _isSuccess = value;
                Notify(() => IsSuccess);
            }
        }

        public bool IsError
        {
            get
            {
                return _isError;
            }
            set
            {
                _isError = value;
                Notify(() => IsError);
            }
        }

        public Dictionary<string, int> ProcessedValues
        {
            get
            {
                return _processedValues;
            }
            set
            {
                _processedValues = value;
                Notify(() => ProcessedValues);
            }
        }
    }

    /// <summary>
    /// Interaction logic for ImportCSVMessageBox.xaml
    /// </summary>
    public partial class ImportCSVMessageBox : Window
    {
        public MessageBoxResult Result { get; set; }
        
        public ImportCSVMessageBox()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(Window_Loaded);
        }

        /// <summary>
        /// The cast assumes the DataContext is an ImportCSVMessageBoxVM, and any other non-null
        /// type throws InvalidCastException. An empty property name is the WPF convention for a
        /// change to all properties, so every binding reads its value again.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext != null)
            {
                ((ImportCSVMessageBoxVM)this.DataContext).Notify("");
            }
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // Result and DialogResult both report a refusal. WPF allows DialogResult to be set
            // only on a window opened with ShowDialog and throws InvalidOperationException
            // otherwise.
            this.Result = MessageBoxResult.No;
            DialogResult = false;
            this.Close();
        }
    }
}
