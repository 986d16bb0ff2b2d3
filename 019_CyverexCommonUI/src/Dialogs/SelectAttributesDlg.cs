using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.CommonUI.Dialogs
{
    /// <summary>
    /// Interaction logic for SelectAttributesDlg.xaml.
    /// </summary>
    public partial class SelectAttributesDlg : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SelectAttributesDlg"/> class.
        /// </summary>
        public SelectAttributesDlg()
        {
            this.InitializeComponent();
        }
    }

    /// <summary>
    /// Attribute information.
    /// </summary>
    public class AttrInfo
    {
        /// <summary>
        /// Gets or sets Display name.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets LDAP name.
        /// </summary>
        public string LDAPName { get; set; }
    }

    /// <summary>
    /// View model of the attribute selection dialog.
    /// </summary>
    public class SelectAttributesDlgViewModel : VMBase
    {
        #region Public Methods

        /// <summary>
        /// Checks whether the OK command can run.
        /// </summary>
        /// <returns>Yes or not.</returns>
        public bool CanShowOKCommand()
        {
            // OK is enabled only when the selected item has a non-blank LDAP name. The command
            // checks this again before it closes the window.
            return this.CurrentSelObject != null && !string.IsNullOrWhiteSpace(this.CurrentSelObject.LDAPName);
        }
        #endregion Public Methods

        #region Commands

        /// <summary>
        /// Gets OKCommand.
        /// </summary>
        public ICommand OKCommand
        {
            get
            {
                return new RCommand(
               () =>
               {
                   if (this.CurrentSelObject != null && !string.IsNullOrWhiteSpace(this.CurrentSelObject.LDAPName))
                   {
                       this.Hwnd.DialogResult = true;
                       this.Hwnd.Close();
                   }
               },
               () =>
               {
                   return this.CanShowOKCommand();
               });
            }
        }
        #endregion Commands

        #region Filtering

        private ICollectionView _attributesView;

        private string _filterString = string.Empty;

        /// <summary>
        /// Gets Attributes Views.
        /// </summary>
        public ICollectionView AttributesView
        {
            get
            {
                if (this._attributesView == null)
                {
                    // With no list supplied, an empty one is created so the default view always
                    // has a source.
                    if (this.AttrLists == null)
                    {
                        this.AttrLists = new List<AttrInfo>();
                    }

                    // GetDefaultView returns the view shared by every control bound to this list,
                    // so the filter applies to all of them.
                    this._attributesView = CollectionViewSource.GetDefaultView(this.AttrLists);
                    this._attributesView.Filter = new System.Predicate<object>(this.AttrFilter);
                }

                return this._attributesView;
            }
        }

        /// <summary>
        /// Perform Attribute filtering.
        /// </summary>
        /// <param name="item">Value to evaluate.</param>
        /// <returns>true/false.</returns>
        private bool AttrFilter(object item)
        {
            if (string.IsNullOrWhiteSpace(this._filterString))
            {
                return true;
            }

            // A blank filter shows every item. Otherwise an item is kept when either name contains
            // the text, ignoring case.
            var att = (AttrInfo)item;

            if (att == null)
            {
                return false;
            }

            return (att.DisplayName.IndexOf(this._filterString, 0, System.StringComparison.CurrentCultureIgnoreCase) != -1) ||
                   (att.LDAPName.IndexOf(this._filterString, 0, System.StringComparison.CurrentCultureIgnoreCase) != -1);
        }

        /// <summary>
        /// Gets or sets FilterString.
        /// </summary>
        public string FilterString
        {
            set
            {
                this._filterString = value;
                this.Notify("FilterString");
                // This assumes AttributesView has already been read, since that getter creates
                // _attributesView.
                this._attributesView.Refresh();
            }

            get
            {
                return this._filterString;
            }
        }
        #endregion Filtering

        /// <summary>
        /// Gets or sets Hwnd.
        /// </summary>
        public Window Hwnd { get; set; }

        /// <summary>
        /// Gets or sets AttrLists.
        /// </summary>
        public IList<AttrInfo> AttrLists { get; set; }

        /// <summary>
        /// Gets or sets CurrentSelObject.
        /// </summary>
        public AttrInfo CurrentSelObject { get; set; } = null;

        /// <summary>
        /// Gets or sets the header of the LDAP name column; null keeps the default header.
        /// </summary>
        public string CustomAttributeColumnName { get; set; }
    }
}
