/*
 * View model for the dialog that picks one LDAP attribute and its rule. BrowseAttrCommand lists
 * the attributes of the context object's class in SelectAttributesDlg and stores the chosen LDAP
 * name. AttrDispl labels that name, and OKCommand normalises Rule and closes with DialogResult
 * true. The caller sets Hwnd, ADMgr, Context, AttrAction and optionally LdapAttrName and Rule
 * before showing the dialog, and reads LdapAttrName and Rule after a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.SuspendTool.Extension.AD;

namespace Cyverex.SuspendTool.Extension.UI.Dialogs
{
    class SpecifyAttrValueDlgViewModel: VMBase
    {
        public Window Hwnd { get; set; }

        public ADOperationsMgr ADMgr { get; set; }
        public ExtensionContext Context { get; set; }

        #region LDAP Attribute Name

        public string LdapAttrName { get; set; }

        /// <summary>
        /// Queries the display spec for the context object's class on every read. The label is
        /// "Display (ldap)" when the name is mapped, the raw name otherwise, and empty when no name
        /// is set.
        /// </summary>
        public string AttrDispl
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this.LdapAttrName))
                {
                    return string.Empty;
                }

                IDictionary<string, string> dic =
                    this.Context.GetConnectionManager().GetSchemaHelper().GetDisplaySpec(this.Context.GetObjecClass());
                if (dic != null && dic.ContainsKey(this.LdapAttrName))
                {
                    return $"{dic[this.LdapAttrName]} ({this.LdapAttrName})";
                }
                return this.LdapAttrName;
            }
        }

        public string Rule { get; set; }

        public AttributeAction AttrAction { get; set; }

        #endregion

        #region Commands
        /// <summary>
        /// OK stays disabled until an attribute name has been chosen.
        /// </summary>
        public bool CanShowOKCommand()
        {
            return !string.IsNullOrWhiteSpace(this.LdapAttrName);
        }

        public ICommand OKCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // Clear mode discards any typed rule. Rule is then trimmed, with null becoming
                    // empty, so the caller never gets null: "  abc " becomes "abc".
                    if (this.AttrAction == AttributeAction.Clear)
                    {
                        this.Rule = string.Empty;
                    }
                    this.Rule = (this.Rule ?? string.Empty).Trim();
                    this.Hwnd.DialogResult = true;
                    this.Hwnd.Close();
                }, () => CanShowOKCommand());
            }
        }

        /// <summary>
        /// Returns only the display name, without the "(ldap)" suffix that AttrDispl adds, for the
        /// entries offered in the attribute picker.
        /// </summary>
        private static string GetAttrDisplay(IDictionary<string, string> dic, string ldapAttrName)
        {
            if (dic != null && dic.ContainsKey(ldapAttrName))
            {
                return dic[ldapAttrName];
            }

            return ldapAttrName;
        }

        public bool CanShowBrowseAttrCommand()
        {
            return true;
        }

        public ICommand BrowseAttrCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    IList<AttrInfo> source = new List<AttrInfo>();

                    try
                    {
                        // Shows a wait cursor while the schema is queried for the attribute list
                        // and display names.
                        using (new WaitCursor(false))
                        {
                            HashSet<string> attrs =
                                Context.GetConnectionManager().GetSchemaHelper().GetFullAttrList(Context.GetObjecClass());

                            IDictionary<string, string> dic =
                                Context.GetConnectionManager().GetSchemaHelper().GetDisplaySpec(Context.GetObjecClass());

                            // Entries follow the HashSet's enumeration order, which is not sorted.
                            foreach (string v in attrs)
                            {
                                source.Add(new AttrInfo() {DisplayName = GetAttrDisplay(dic, v), LDAPName = v});
                            }
                        }
                    }
                    catch (System.Exception exc)
                    {
                        ADUCMenuExtension.GetLogger().ErrorException("BrowseAttrCommand |", exc);
                    }

                    // If the schema query failed or returned nothing, a single fallback entry is
                    // added so the picker is never empty.
                    if (source.Count == 0)
                    {
                        source.Add(new AttrInfo() {DisplayName = "City", LDAPName = "l"});
                    }

                    SelectAttributesDlg dlg = new SelectAttributesDlg();
                    dlg.Owner = Hwnd;

                    SelectAttributesDlgViewModel context = new SelectAttributesDlgViewModel();
                    context.Hwnd = dlg;
                    context.AttrLists = source;
                    dlg.DataContext = context;

                    if (dlg.ShowDialog() == true)
                    {
                        // Both properties are notified because AttrDispl is derived from
                        // LdapAttrName.
                        this.LdapAttrName = context.CurrentSelObject.LDAPName;
                        this.Notify("LdapAttrName");
                        this.Notify("AttrDispl");
                    }
                }, () => CanShowBrowseAttrCommand());
            }
        }

        #endregion
    }
}
