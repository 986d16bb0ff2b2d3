/*
 * Backs a dialog where the user chooses one attribute to group by. The attributes offered depend
 * on the source extension given to the constructor: hybrid and Microsoft 365 each get their own
 * static list, and any other value gets the default list. The user either picks from that list or
 * opens a property picker through BuildAttrsCommand. The picked name is added to the shared list
 * when no entry matches it, and then becomes the selection. OKCommand stays disabled until an
 * attribute is selected, and it closes the window with a true dialog result.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.View
{
    public partial class FamilyGroupsGroupByViewModel : VMBase
    {        
        private string _selAttribute;

        public Window Hwnd { get; set; }
        public string SourceExtension { get; set; }
        public FamilyGroupsGroupByViewModel(Window hwnd, string sourceExt)
        {
            Hwnd = hwnd;            
            SourceExtension = sourceExt;
        }

        /// <summary>
        /// These lists are static, so every instance shares them, and entries added by
        /// BuildAttrsCommand stay for later dialogs in the same process. Keys are display labels
        /// and values are attribute names.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, string>> AttributeItemsDef =
             new ObservableCollection<KeyValuePair<string, string>>()
            {
                    new KeyValuePair<string, string>("Organizational - by company", "Company"),
                    new KeyValuePair<string, string>("Organizational - by department", "Department"),
                    new KeyValuePair<string, string>("Organizational - by job title", "Title"),
                    new KeyValuePair<string, string>("Organizational - by office", "physicalDeliveryOfficeName"),
                    new KeyValuePair<string, string>("Organizational - by manager", "Manager")
            };
        private static ObservableCollection<KeyValuePair<string, string>> AttributeItemsHybridDef =
             new ObservableCollection<KeyValuePair<string, string>>()
            {
                    new KeyValuePair<string, string>("Organizational - by company", "Company"),
                    new KeyValuePair<string, string>("Organizational - by department", "Department"),
                    new KeyValuePair<string, string>("Organizational - by job title", "Title"),
                    new KeyValuePair<string, string>("Organizational - by office", "physicalDeliveryOfficeName")                    
            };
        /// <summary>
        /// Microsoft 365 uses different attribute names from the directory lists for company, job
        /// title and office.
        /// </summary>
        private static ObservableCollection<KeyValuePair<string, string>> AttributeItemsO365Def =
             new ObservableCollection<KeyValuePair<string, string>>()
            {
                    new KeyValuePair<string, string>("Organizational - by company", "CompanyName"),
                    new KeyValuePair<string, string>("Organizational - by department", "Department"),
                    new KeyValuePair<string, string>("Organizational - by job title", "JobTitle"),
                    new KeyValuePair<string, string>("Organizational - by office", "OfficeLocation")                    
            };

        public ObservableCollection<KeyValuePair<string, string>> AttributeItems
        {
            get
            {
                // Any extension that is neither hybrid nor Microsoft 365 falls through to the
                // default list, which is the only list that includes Manager.
                if (SourceExtension == AllExts.Hybrid)
                    return AttributeItemsHybridDef;
                if (SourceExtension == AllExts.Microsoft365)
                    return AttributeItemsO365Def;

                return AttributeItemsDef;
            }
        }

        public string SelAttribute
        {
            get
            {
                return _selAttribute;
            }
            set
            {
                _selAttribute = value;
                Notify("");
            }
        }

        public bool CanShowOKCommand()
        {
            // A null, empty or whitespace-only selection keeps OK disabled.
            if (string.IsNullOrWhiteSpace(SelAttribute))
                return false;
            return true;
        }

        public ICommand OKCommand
        {
            get
            {
                // Each read of the property builds a new RCommand.
                return new RCommand(() =>
                {
                    Hwnd.DialogResult = true;
                    Hwnd.Close();
                }, () =>
                {
                    return CanShowOKCommand();
                });
            }
        }

        public ICommand BuildAttrsCommand
        {
            get
            {
                return new RCommand(() =>
                {
                    // The empty task finishes at once. Its continuation is scheduled on the
                    // synchronization context captured here, so the picker and the list changes
                    // run on the context that invoked the command.
                    Task.Factory.StartNew(() =>
                    {
                    }).ContinueWith((Task x) =>
                    {
                        var attr = SelAttribute;

                        string newAttr;
                        ObservableCollection<KeyValuePair<string, string>> attributeItems;
                        // Active Directory and hybrid use the directory picker, seeded with the
                        // current selection. Every other extension, including an unrecognised one,
                        // uses the Microsoft 365 picker.
                        if (SourceExtension == AllExts.ActiveDirectory || SourceExtension == AllExts.Hybrid)
                        {
                            var adPropPickerVM = PickersProvider.ShowADPropertiesPicker(Hwnd, attr);
                            newAttr = adPropPickerVM;
                            if (SourceExtension == AllExts.Hybrid)
                                attributeItems = AttributeItemsHybridDef;
                            else
                                attributeItems = AttributeItemsDef;
                        } else
                        {
                            var o365PropPickerVM = PickersProvider.ShowO365PropertiesPicker(Hwnd, attr);
                            newAttr = o365PropPickerVM;
                            attributeItems = AttributeItemsO365Def;
                        }
                        // An entry matches when either its label or its attribute name equals the
                        // picked string. For example, picking "Title" from the default list
                        // matches the job title entry by value, so nothing is added, while picking
                        // "mail" adds ("mail", "mail").
                        var found = false;
                        foreach (var ai in attributeItems)
                            if (ai.Key == newAttr || ai.Value == newAttr)
                            {
                                found = true;
                                break;
                            }
                        if (!found)
                            attributeItems.Add(new KeyValuePair<string, string>(newAttr, newAttr));
                        SelAttribute = newAttr;
                        Notify("");
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }, () =>
                {
                    return true;
                });
            }
        }
    }
}
