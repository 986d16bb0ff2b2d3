/*
 * Backs a picker that holds either a free expression or a flat list of chosen objects,
 * de-duplicated by Id when they are added. The ConfigurationXml setter reads the picker mode and
 * label from JSON configuration and the saved state from InitItems, so InitItems must be set
 * first. Objects arrive through AddObjects and leave through RemoveItem or RemoveAllCommand. Every
 * change ends in Update, which serializes the expression and objects into SelectedItemsXml. Column
 * headers follow the parsed mode, and the attached label and button are repositioned according to
 * whether any objects exist.
 */
using Cyverex.CommonUI;
using Cyverex.CommonUI.Dialogs;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Suspend;
using Cyverex.PolicyManager.Common.UserGroup;
using Cyverex.PolicyManagerUI.Properties;
using Resources = Cyverex.PolicyManagerUI.Properties.Resources;
using Cyverex.PolicyManagerUI.View;
using Cyverex.PolicyManagerUI.ViewModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.Suspend
{
    public class ObjectsWithExpressionVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazily created default view of Items, sorted by each node's AttributeDisplayName. Items
        /// is only cleared and refilled, never replaced, so the view stays attached to it.
        /// </summary>
        ICollectionView children = null;
        private string _selectedItemsXml;
        private string _expression = null;
        private string _emptyText = null;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnNotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A plain list with no change events, so changes reach the grid only through
        /// Children.Refresh.
        /// </summary>
        private List<ObjectNode> Items { get; set; }
        public ICollectionView Children
        {
            get
            {
                if (children == null)
                {
                    children = CollectionViewSource.GetDefaultView(Items);
                    if (children.CanSort)
                    {
                        Children.SortDescriptions.Add(new SortDescription("AttributeDisplayName", ListSortDirection.Ascending));
                    }
                }
                return children;
            }
        }
        public string InitItems { get; set; }

        public ObjectsWithExpressionVM()
        {
            Items = new List<ObjectNode>();
        }

        /// <summary>
        /// While objects are listed, the label and button are aligned to the top with the wide
        /// margin. Otherwise they are centred with zero margin. The button's visibility is not
        /// changed here.
        /// </summary>
        private void SetRelatedControlsLayout()
        {
            if (Relatedlabel != null)
            {
                Relatedlabel.Margin = (Items.Count > 0) ? ExtParameterSetControl.ObjectsWithExpressionMargin : ExtParameterSetControl.GeneralMarginZero;
                Relatedlabel.VerticalAlignment = (Items.Count > 0) ? VerticalAlignment.Top : VerticalAlignment.Center;
            }
            if (RelatedButton != null)
            {
                RelatedButton.Margin = (Items.Count > 0) ? ExtParameterSetControl.ObjectsWithExpressionMargin : ExtParameterSetControl.GeneralMarginZero;
                RelatedButton.VerticalAlignment = (Items.Count > 0) ? VerticalAlignment.Top : VerticalAlignment.Center;
            }
        }

        public Label Relatedlabel { get; set; }
        public Button RelatedButton { get; set; }

        /// <summary>
        /// objectsToAdd must not be null. The first addition switches from expression mode to
        /// object mode, so any expression is cleared through the field, which skips the setter's
        /// Update. Objects are matched by Id, including those added earlier in the same call.
        /// Example: with existing Id a, adding a, b, b adds only one b. Update then serializes the
        /// result and refreshes the grid.
        /// </summary>
        public void AddObjects(List<ObjectStoreDataJson> objectsToAdd)
        {
            if (Items.Count == 0)
            {
                _expression = string.Empty;
            }
            foreach (var tmp in objectsToAdd)
            {
                if (Items.Find(x => string.Compare(x.Data.Id, tmp.Id) == 0) == null)
                {
                    Items.Add(new ObjectNode(this, tmp));
                }
            }
            Update();
        }
        public string SelectedItemsXml
        {
            get
            {
                return _selectedItemsXml;
            }
            set
            {
                _selectedItemsXml = value;
                OnNotifyPropertyChanged("SelectedItemsXml");
            }
        }
        public string FirstColumnName
        {
            get
            {
                // With no parsed mode the generic headers are used. Both checks are exact,
                // case-sensitive string comparisons.
                return (WorkingMode != null && WorkingMode.ObjectType == "group") ? "Group Name" : "Object Name";
            }
        }
        public string SecondColumnName
        {
            get
            {
                return (WorkingMode != null && WorkingMode.Mode == "Office") ? "Path" : "AD Path";
            }
        }


        public Visibility ExpressionVisibility
        {
            get
            {
                return (Items.Count <= 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public Visibility ObjectsVisibility
        {
            get
            {
                return (Items.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A changed value triggers Update(true), which re-serializes without refreshing the grid.
        /// Assigning the same value does nothing.
        /// </summary>
        public string Expression
        {
            get { return _expression; }
            set
            {
                if (_expression != value)
                {
                    _expression = value;
                    OnNotifyPropertyChanged("Expression");
                    Update(true);
                }
            }
        }
        public string EmptyText
        {
            get { return _emptyText; }
        }
        /// <summary>
        /// Parsed from ConfigurationXml. A failed parse leaves the previous mode and EmptyText in
        /// place.
        /// </summary>
        private PickerSelectorContextJson WorkingMode { get; set; }
        private string _configXml;
        /// <summary>
        /// Here the configuration is JSON picker context rather than a domain list. Items is
        /// cleared after the mode is parsed and rebuilt from InitItems. Each parse step swallows
        /// its own errors.
        /// </summary>
        public string ConfigurationXml
        {
            get { return _configXml; }
            set
            {
                _configXml = value;

                if (!string.IsNullOrWhiteSpace(_configXml))
                {
                    try
                    {
                        var mode = JsonConvert.DeserializeObject<PickerSelectorContextJson>(_configXml.Trim(new char[] { '\r', '\n', ' ' }));
                        _emptyText = mode.Label ?? string.Empty;
                        WorkingMode = mode;
                    }
                    catch (Exception)
                    { }
                }

                Items.Clear();

                if (!string.IsNullOrWhiteSpace(InitItems))
                {
                    try
                    {
                        ObjectsWithExpressionJson resultJson = null;
                        resultJson = JsonConvert.DeserializeObject<ObjectsWithExpressionJson>(InitItems.Trim(new char[] { '\r', '\n', ' ' }));

                        if (resultJson != null)
                        {
                            // Goes through the setter, so a changed expression runs Update(true)
                            // at this point, while Items is still empty.
                            Expression = resultJson.Expression;
                            if (resultJson.Objects != null
                                && resultJson.Objects.Count > 0)
                            {
                                // Saved objects are added as they are, without the Id
                                // de-duplication that AddObjects applies.
                                foreach (var obj in resultJson.Objects)
                                {
                                    Items.Add(new ObjectNode(this, obj));
                                };
                                Children.Refresh();
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }
                OnNotifyPropertyChanged("Expression");
                OnNotifyPropertyChanged("Children");
                OnNotifyPropertyChanged("ConfigurationXml");
                OnNotifyPropertyChanged("ExpressionVisibility");
                OnNotifyPropertyChanged("ObjectsVisibility");
                SetRelatedControlsLayout();
            }
        }
        /// <summary>
        /// With no objects and a blank expression, the output is an empty string. Otherwise it is
        /// JSON of the expression and the objects in Items order, not in the sorted view order.
        /// Passing notRefresh as true skips Children.Refresh.
        /// </summary>
        public void Update(bool notRefresh = false)
        {
            var resultJson = new ObjectsWithExpressionJson()
            {
                Expression = Expression,
                Objects = new List<ObjectStoreDataJson>()
            };

            if (Items == null || Items.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(Expression))
                {
                    SelectedItemsXml = "";
                    if (Children != null && notRefresh == false)
                    {
                        Children.Refresh();
                    }
                    OnNotifyPropertyChanged("SelectedItemsXml");
                    OnNotifyPropertyChanged("RemoveAllCommandVisibility");
                    OnNotifyPropertyChanged("ExpressionVisibility");
                    OnNotifyPropertyChanged("ObjectsVisibility");
                    SetRelatedControlsLayout();
                    return;
                }
            }

            foreach (var cItem in Items)
            {
                resultJson.Objects.Add(cItem.Data);
            }
            try
            {
                // A serialization failure is swallowed, leaving the previous SelectedItemsXml in
                // place.
                SelectedItemsXml = JsonConvert.SerializeObject(resultJson);
                OnNotifyPropertyChanged("SelectedItemsXml");
                OnNotifyPropertyChanged("RemoveAllCommandVisibility");
                OnNotifyPropertyChanged("ExpressionVisibility");
                OnNotifyPropertyChanged("ObjectsVisibility");
                if (Children != null && notRefresh == false)
                {
                    Children.Refresh();
                }
            }
            catch
            {
            }
            SetRelatedControlsLayout();
        }

        public Visibility RemoveAllCommandVisibility
        {
            get
            {
                return (Items.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public ICommand RemoveAllCommand
        {
            get
            {

                // Builds a new command per read. After the user confirms, it clears all objects
                // and so returns to expression mode. Its can-execute check is true only while
                // objects exist.
                return new RCommand(() =>
                {
                    if (FlatMessageBoxViewModel.ShowQuestion(RootNode.GetRootNode().Hwnd,
                        Resources.MessageBoxCaption,
                        Resources.ConfirmDeleteAll) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    Items.Clear();
                    Update();
                },
                () =>
                {
                    return Items.Count > 0;
                });
            }
        }
        /// <summary>
        /// Removes the first object whose Id equals itemId by ordinal comparison, then
        /// re-serializes. An Id that matches nothing changes nothing and skips Update.
        /// </summary>
        public void RemoveItem(string itemId)
        {
            ObjectNode obj = Items.Find(z => z.Data.Id == itemId);
            if (obj != null)
            {
                Items.Remove(obj);
                Update();
            }
        }
    }
}
