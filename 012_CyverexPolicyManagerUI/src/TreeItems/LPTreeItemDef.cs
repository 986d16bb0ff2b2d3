/*
 * A data-bound view model for a two-level tree of nodes, each holding an enforcement choice and a
 * visibility choice that WPF controls read and write. Root nodes can delete a plan by Id through
 * the owning PSProfileItem. Child nodes read their constructor-given parent to decide defaults and
 * whether their visibility combo is enabled. Setting either choice raises change events for the
 * derived display properties and, once SendParentNotify is on, pushes the affected root node to
 * the PSProfileItem. Initialize must run after Items is filled so Parent is set, and FilterString
 * cascades down the tree and refreshes the lazily built Children view.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common.LicenseProfiles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    public class LPTreeItemDef : INotifyPropertyChanged
    {
        /// <summary>
        /// Created empty with each node and never replaced; callers fill it before Initialize and
        /// before Children is first read.
        /// </summary>
        public List<LPTreeItemDef> Items { get; } = new List<LPTreeItemDef>();
        /// <summary>
        /// Supplied by the constructor and null for roots; only the enforcement rules read it,
        /// while Parent below is set separately by Initialize.
        /// </summary>
        LPTreeItemDef _parentTreeItem;
        PSProfileItem _parentElement;
        LPTreeItemDef _parent;
        /// <summary>
        /// Both backing fields start at Default, and the setters compare against them, so assigning
        /// the current value raises nothing.
        /// </summary>
        EnforcementEnum _enforcment = EnforcementEnum.Default;
        VisibilityEnum _servPlanVisiblity = VisibilityEnum.Default;
        
        /// <summary>
        /// parentElement receives plan deletions and tree updates; parentTreeItem is omitted for
        /// root nodes.
        /// </summary>
        public LPTreeItemDef(PSProfileItem parentElement, LPTreeItemDef parentTreeItem = null)
        {
            _parentTreeItem = parentTreeItem;
            _parentElement = parentElement;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnNotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// While false, the setters only notify bindings and do not push changes to the profile
        /// item.
        /// </summary>
        public bool SendParentNotify { get; set; } = false;

        /// <summary>
        /// On a root this also switches on its direct children, but only one level down; child
        /// nodes switch on only themselves.
        /// </summary>
        public void UnFreeze()
        {
            SendParentNotify = true;
            if (IsRootItem)
            {
                if (Items != null)
                {
                    Items.ForEach(o => o.SendParentNotify = SendParentNotify);
                }
            }
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Tag { get; set; }

        public bool IsRootItem { get; set; }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// A new command is built on every read; it can always execute and does nothing when no
        /// profile item was given.
        /// </summary>
        public System.Windows.Input.ICommand RemovePlan { get => 
                new RCommand(() => 
                {
                    _parentElement?.DeleteLicensePlan(Id);
                }, () => true);
        }

        public Visibility RemovePlanVisibility
        {
            // Shown only on roots other than the "[***]" entry; Hidden, unlike Collapsed, keeps
            // the button's layout space.
            get => (IsRootItem && Id != "[***]") ? Visibility.Visible : Visibility.Hidden;
        }



        public LPTreeItemDef Parent { get => _parent; set => _parent = value; }

        public FontWeight FontWeight => IsRootItem ? FontWeights.Bold : FontWeights.Normal;

        public Brush FontColor => Brushes.Black;
        public Brush EnforcementFontColor => Brushes.Black;

        /// <summary>
        /// Bold marks a value explicitly set away from Default; ComboWeight does the same for the
        /// visibility choice.
        /// </summary>
        public FontWeight EnforcementComboWeight => Enforcment == EnforcementEnum.Default ? FontWeights.Normal : FontWeights.Bold;
        public FontWeight ComboWeight => ServPlanVisiblity == VisibilityEnum.Default ? FontWeights.Normal : FontWeights.Bold;


        /// <summary>
        /// Example: a child at Default under a root set to Assign gives false; any node at Assign
        /// or Revoke gives false; a child at FreeSelected under a root at Revoke gives true.
        /// </summary>
        public bool ComboEnabled
        {
            get
            {
                if (!IsRootItem)
                {
                    if (_parentTreeItem != null)
                    {
                        if (_parentTreeItem.Enforcment == EnforcementEnum.Assign || _parentTreeItem.Enforcment == EnforcementEnum.Revoke)
                        {
                            if (Enforcment == EnforcementEnum.Default)
                            {
                                return false;
                            }
                        }
                    }
                }

                if (Enforcment == EnforcementEnum.Assign
                     || Enforcment == EnforcementEnum.Revoke)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Always hands the root to the profile item: a child forwards _parent, which stays null
        /// until the root's Initialize has run.
        /// </summary>
        void UpdateRelatedProfileNode()
        {
            LPTreeItemDef tobeUpdated = this;
            if (!IsRootItem)
            {
                tobeUpdated = _parent;
            }
            if (_parentElement != null)
            {
                _parentElement.AddUpdateDefFromTree(tobeUpdated);
                _parentElement.Notify("");
            }
        }
        /// <summary>
        /// Writes the field without raising events or updating the profile item; NotfiyChilds later
        /// raises ServPlanVisiblity for each child.
        /// </summary>
        public void ResetServVisbToDefaultSilently()
        {
            _servPlanVisiblity = VisibilityEnum.Default;
        }
        /// <summary>
        /// Acts only on roots set to Assign or Revoke; children left at Default lose any explicit
        /// visibility choice.
        /// </summary>
        void EnsureChildsAreValidState()
        {
            if (IsRootItem)
            {
                if (_enforcment == EnforcementEnum.Assign || _enforcment == EnforcementEnum.Revoke)
                {
                    if (Items != null && Items.Count > 0)
                    {
                        foreach (var item in Items)
                        {
                            if (item.Enforcment == EnforcementEnum.Default)
                            {
                                if (item.ServPlanVisiblity != VisibilityEnum.Default)
                                {
                                    item.ResetServVisbToDefaultSilently();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Children's ComboEnabled depends on this root's enforcement, so each child must re-raise
        /// its combo properties after the root changes.
        /// </summary>
        void NotfiyChilds()
        {
            if (IsRootItem)
            {
                if (Items != null && Items.Count > 0)
                {
                    foreach (var item in Items)
                    {
                        item.OnNotifyPropertyChanged("ComboEnabled");
                        item.OnNotifyPropertyChanged("ComboWeight");
                        item.OnNotifyPropertyChanged("ServPlanVisiblity");
                    }
                }
            }
        }
        /// <summary>
        /// Example: setting a root to Revoke sets its visibility field to OnlyAssigned, resets
        /// Default children's visibility, raises events, pushes to the profile item if unfrozen,
        /// then refreshes the children's combos.
        /// </summary>
        public EnforcementEnum Enforcment
        {
            get => _enforcment;
            set
            {
                if (_enforcment != value)
                {
                    _enforcment = value;
                    // Assign and Revoke fix the visibility directly through the field, so the
                    // ServPlanVisiblity setter and its separate notification do not run here.
                    if (_enforcment == EnforcementEnum.Assign)
                    {
                        _servPlanVisiblity = VisibilityEnum.Always;
                        EnsureChildsAreValidState();
                    }
                    if (_enforcment == EnforcementEnum.Revoke)
                    {
                        _servPlanVisiblity = VisibilityEnum.OnlyAssigned;
                        EnsureChildsAreValidState();
                    }
                    // A child returning to Default under an Assign or Revoke parent drops its own
                    // visibility choice back to Default; under any other parent it keeps the
                    // choice.
                    if (_enforcment == EnforcementEnum.Default)
                    {
                        if (!IsRootItem)
                        {
                            if (_parentTreeItem != null)
                            {
                                if (_parentTreeItem.Enforcment == EnforcementEnum.Assign 
                                    || _parentTreeItem.Enforcment == EnforcementEnum.Revoke)
                                {
                                    _servPlanVisiblity = VisibilityEnum.Default;
                                }
                            }
                        }
                    }
                    // Raised only after the fields are final, so handlers see the updated
                    // visibility too.
                    OnNotifyPropertyChanged("Enforcment");

                    if (SendParentNotify)
                    {
                        UpdateRelatedProfileNode();
                    }
                    Update();
                    NotfiyChilds();
                }
            }
        }
        /// <summary>
        /// Raises the properties derived from both choices, letting bound weights and enabled
        /// states recompute.
        /// </summary>
        void Update()
        {
            OnNotifyPropertyChanged("EnforcmentVisibility");
            OnNotifyPropertyChanged("ServPlanVisiblity");
            OnNotifyPropertyChanged("EnforcementComboWeight");
            OnNotifyPropertyChanged("ComboWeight");
            OnNotifyPropertyChanged("ComboEnabled");
        }
        /// <summary>
        /// Unlike Enforcment, this setter does not touch child nodes or reset anything.
        /// </summary>
        public VisibilityEnum ServPlanVisiblity
        {
            get => _servPlanVisiblity;
            set
            {
                if (_servPlanVisiblity != value)
                {
                    _servPlanVisiblity = value;
                    OnNotifyPropertyChanged("ServPlanVisiblity");
                    if (SendParentNotify)
                    {
                        UpdateRelatedProfileNode();
                    }
                    Update();
                }
            }
        }

        /// <summary>
        /// Combo items pair a display label with its value; the root list has no Default entry.
        /// </summary>
        public static object[] RootPlanEnforcementOptions = new object[] {
                    new KeyValuePair<string,EnforcementEnum>("Assign (enforced)",    EnforcementEnum.Assign),
                    new KeyValuePair<string,EnforcementEnum>("Revoke (enforced)",    EnforcementEnum.Revoke),
                    new KeyValuePair<string,EnforcementEnum>("Free selection (selected)", EnforcementEnum.FreeSelected),
                    new KeyValuePair<string,EnforcementEnum>("Free selection (unselected)", EnforcementEnum.FreeUnselected),
                    new KeyValuePair<string,EnforcementEnum>("Read-only (do not change)", EnforcementEnum.Readonly)
                    };

        /// <summary>
        /// Used for the "[***]" root: like the root list but without Assign.
        /// </summary>
        public static object[] AllOtherEnforcementOptions = new object[] {
                    new KeyValuePair<string,EnforcementEnum>("Revoke (enforced)",    EnforcementEnum.Revoke),
                    new KeyValuePair<string,EnforcementEnum>("Free selection (selected)", EnforcementEnum.FreeSelected),
                    new KeyValuePair<string,EnforcementEnum>("Free selection (unselected)", EnforcementEnum.FreeUnselected),
                    new KeyValuePair<string,EnforcementEnum>("Read-only (do not change)", EnforcementEnum.Readonly)
                    };

        /// <summary>
        /// Used for every child node; adds Default, meaning the parent's value applies.
        /// </summary>
        public static object[] ServiceEnforcementOptions = new object[] {
                    new KeyValuePair<string,EnforcementEnum>("<Default (use parent value)>",    EnforcementEnum.Default),
                    new KeyValuePair<string,EnforcementEnum>("Assign (enforced)",    EnforcementEnum.Assign),
                    new KeyValuePair<string,EnforcementEnum>("Revoke (enforced)",    EnforcementEnum.Revoke),
                    new KeyValuePair<string,EnforcementEnum>("Free selection (selected)", EnforcementEnum.FreeSelected),
                    new KeyValuePair<string,EnforcementEnum>("Free selection (unselected)", EnforcementEnum.FreeUnselected),
                    new KeyValuePair<string,EnforcementEnum>("Read-only (do not change)", EnforcementEnum.Readonly)
                    };

        /// <summary>
        /// Roots cannot pick Default visibility; children get a Default entry below.
        /// </summary>
        public static object[] RootBehaviorOptions = new object[] {
                    new KeyValuePair<string,VisibilityEnum>("Show always",    VisibilityEnum.Always),
                    new KeyValuePair<string,VisibilityEnum>("Show already assigned",    VisibilityEnum.OnlyAssigned)
                    };


        public static object[] ServiceBehaviorOptions = new object[] {
                    new KeyValuePair<string,VisibilityEnum>("<Default (use parent value)>",    VisibilityEnum.Default),
                    new KeyValuePair<string,VisibilityEnum>("Show always",   VisibilityEnum.Always),
                    new KeyValuePair<string,VisibilityEnum>("Show already assigned",    VisibilityEnum.OnlyAssigned)
                    };


        /// <summary>
        /// Root nodes get the "[***]" list or the plan list by Id; every child gets the service
        /// list.
        /// </summary>
        public IEnumerable<object> EnforcmentOptions
        {
            get
            {
                if (IsRootItem)
                {
                    return Id == "[***]" ? AllOtherEnforcementOptions : RootPlanEnforcementOptions;
                }     
                else
                {
                    return ServiceEnforcementOptions;
                }
            }
        }
        public IEnumerable<object> ServPlanVisiblityOptions
        {
            get
            {
                if (IsRootItem)
                {
                    return RootBehaviorOptions;
                }
                else
                {
                    return ServiceBehaviorOptions;
                }
            }
        }

        /// <summary>
        /// Built lazily and cached, so later changes to Items need a Refresh of this view to show.
        /// </summary>
        ICollectionView children = null;
        public ICollectionView Children
        {
            get
            {
                if(children == null)
                {
                    // GetDefaultView returns the shared default view for this Items list; the
                    // filter and the name sort are attached only once.
                    children = CollectionViewSource.GetDefaultView(Items ?? new List<LPTreeItemDef>());
                    children.Filter = Filter;
                    if(children.CanSort)
                    {
                        children.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
                    }
                }
                return children;
            }
        }
        /// <summary>
        /// Recurses through the whole subtree, setting each child's Parent; call it after the tree
        /// is built and before any update reaches the profile item.
        /// </summary>
        public void Initialize()
        {
            if (Items == null)
                return;

            foreach (var item in Items)
            {
                item._parent = this;
                item.Initialize();
            }
        }
        /// <summary>
        /// A node passes when its own Name or any direct child's Name contains the filter, ignoring
        /// case under the current culture.
        /// </summary>
        bool Filter(object item)
        {
            if (string.IsNullOrWhiteSpace(filterString))
                return true;
            if(item is LPTreeItemDef data)
            {
                // Example: filter "mail" hides root "Office" unless a child such as "Exchange
                // Mail" matches, in which case the root stays visible.
                if (data.Name.IndexOf(filterString, 0, StringComparison.CurrentCultureIgnoreCase) == -1)
                {
                    return data.Items?.Any(a => a.Name?.IndexOf(filterString, 0, StringComparison.CurrentCultureIgnoreCase) >= 0) == true;
                }
                return true;
            }
            // Objects that are not tree nodes never pass a non-empty filter.
            return false;
        }

        string filterString = string.Empty;
        /// <summary>
        /// Setting the value pushes it to every descendant first, so their views refresh before
        /// this one; events fire even when the value is unchanged.
        /// </summary>
        public string FilterString
        {
            get => filterString;
            set
            {
                filterString = value;
                if(Items!=null)
                {
                    foreach(var Item in Items)
                    {
                        Item.FilterString = value;
                    }
                }
                OnNotifyPropertyChanged(nameof(FilterString));
                // The view may not exist yet; once Children is read it applies the current filter
                // anyway.
                if (children != null)
                {
                    children.Refresh();
                }

            }
        }
    }
}
