/*
 * Builds a WPF form in code for one set of command parameters, and rebuilds it each time the
 * control's DataContext becomes a ParameterSetExtViewModel. The data-context handler sorts the
 * parameters into parent groups, then into rows at the top, collapsible expander sections and
 * trailing rows. AddParameterToGrid turns each ParameterExtViewModel into a label, a value control
 * and optional picker buttons in a four-column grid. The value control is chosen from the
 * parameter's .NET type, its value lists, and substrings of its ValuePicker and ValuePickerOption
 * text. Each static Create method binds its control to the view model and stores it in
 * RelatedControl, and many of them also copy InitValue into Value while the view model's
 * WasInitialized flag is still false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Xml;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// Interaction logic for ExtParameterSetControl.xaml
    /// </summary>
    public partial class ExtParameterSetControl : UserControl
    {
        /// <summary>
        /// Holds the last set that was laid out. The data-context handler assigns it only when the
        /// new DataContext is a ParameterSetExtViewModel, so a null or other DataContext empties
        /// the grid but leaves this reference on the previous set.
        /// </summary>
        private ParameterSetExtViewModel _currentParameterSetViewModel;
        /// <summary>
        /// Passed as the refresh argument to every admin consent control the form creates. It
        /// starts true and is recomputed only for parent groups that contain an admin consent
        /// control, so its value carries over from one group, and from one DataContext, to the
        /// next.
        /// </summary>
        private bool needRefreshAdminConsentControl = true;
        public ExtParameterSetControl()
        {
            InitializeComponent();
            // The form is built in the handler rather than here, so nothing appears until
            // DataContext is first set, and every later assignment rebuilds everything from
            // scratch.
            DataContextChanged += ExtParameterSetControl_DataContextChanged;
        }


        #region common methods
        /// <summary>
        /// CreateCheckBox.
        /// </summary>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        /// <returns></returns>
        static CheckBox CreateCheckBox(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // Check box used for SwitchParameter parameters. Its caption is bound to
            // NameCheckLabel and it spans the label and value columns, because a switch row gets
            // no separate label.
            CheckBox checkBoxControl = new CheckBox
            {
                FontSize = 12
            };
            checkBoxControl.SetBinding(System.Windows.Controls.ContentControl.ContentProperty, new System.Windows.Data.Binding("NameCheckLabel"));
            checkBoxControl.DataContext = parameterViewModel;
            checkBoxControl.HorizontalAlignment = HorizontalAlignment.Left;
            checkBoxControl.SetValue(Grid.ColumnProperty, 0);
            checkBoxControl.SetValue(Grid.ColumnSpanProperty, 2);
            checkBoxControl.SetValue(Grid.RowProperty, rowNumber);
            checkBoxControl.IsThreeState = false;
            // A check box placed on row 0 gets 7 units of top margin; one on any later row gets 5.
            checkBoxControl.Margin = rowNumber == 0 ? _checkBoxBoldMargin : _checkBoxMargin;
            checkBoxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));

            // IsChecked is bound to Value with the default trigger, so a click writes a bool into
            // Value. IsThreeState is false, so the user cannot put the box into the null state.
            var binding = new System.Windows.Data.Binding("Value");
            checkBoxControl.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                binding);
            // The automation id is "chk" followed by the parameter name, so a parameter named
            // Force gives chkForce.
            checkBoxControl.SetValue(System.Windows.Automation.AutomationProperties.AutomationIdProperty, string.Format(System.Globalization.CultureInfo.CurrentCulture, "chk{0}", parameterViewModel.Name));
            checkBoxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            // Only an InitValue equal to "true" in any letter case, such as "True", checks the box
            // at start. Any other text, including "false" or "$true", leaves Value as it was.
            if (parameterViewModel.InitValue != null && string.Compare(parameterViewModel.InitValue, "true", StringComparison.OrdinalIgnoreCase) == 0)
            {
                parameterViewModel.Value = true;
            }

            return checkBoxControl;
        }


        #endregion

        #region creating controls

        /// <summary>
        /// CreateComboBoxControl.
        /// </summary>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        /// <param name="itemsSource"></param>
        /// <param name="allowEdit"></param>
        /// <returns></returns>
        static ComboBox CreateComboBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber, IEnumerable itemsSource, bool allowEdit = false)
        {
            // Combo box over a plain list of objects (strings, enum members or other values),
            // placed in column 1 of the given row. RelatedControl links the view model to the
            // control it drives.
            ComboBox comboxControl = new ComboBox
            {
                Height = TextBoxComboboxControlHeight
            };
            parameterViewModel.RelatedControl = comboxControl;
            comboxControl.DataContext = parameterViewModel;
            comboxControl.SetValue(Grid.ColumnProperty, 1);
            comboxControl.SetValue(Grid.RowProperty, rowNumber);
            comboxControl.IsEditable = allowEdit;
            comboxControl.Margin = _constMargin;
            comboxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            // The source is assigned before the Value binding, so the selected item can be matched
            // against the items already in the list.
            comboxControl.ItemsSource = itemsSource;
            var binding = new System.Windows.Data.Binding("Value");
            // A fixed list binds SelectedItem, so Value receives the item object itself, and an
            // enum member stays an enum. An editable list binds Text instead, so Value receives
            // the string shown or typed.
            if (!allowEdit)
            {
                comboxControl.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty,
                    binding);
            }
            else
            {
                comboxControl.SetBinding(System.Windows.Controls.ComboBox.TextProperty, binding);
            }
            comboxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            #region init values

            // Preselects by text: the first item whose ToString() equals InitValue exactly
            // (ordinal, case-sensitive) becomes Value. With items "", Enabled and Disabled and
            // InitValue "Disabled", Value becomes the enum member Disabled. If nothing matches,
            // Value is left unchanged.
            if (parameterViewModel.InitValue != null)
            {
                foreach (object val in itemsSource)
                {
                    if (string.Compare(val.ToString(), parameterViewModel.InitValue, StringComparison.Ordinal) == 0)
                    {
                        parameterViewModel.Value = val;
                        break;
                    }
                }
            }
            #endregion

            return comboxControl;
        }
        private static ComboBox CreatePVMapComboBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber, List<PV> itemsSource, List<PV> itemsMapSource)
        {
            // The mapping helper is built from copies of both lists, so the Add below does not
            // change the lists it was set up with. Init runs before GetDisplay is first called.
            var pickerProps = new PickerPVMapProperties
            {
                PredefinedValues = new List<PV>(itemsSource),
                MapValues = new List<PV>(itemsMapSource),
            };
            pickerProps.Init();

            // An InitValue that is not already an item Value (ordinal, through ==) is appended,
            // with its display name taken from the helper. This changes the caller's list, which
            // is the same list that becomes ItemsSource below.
            if (parameterViewModel.InitValue != null && itemsSource.Find(v => v.Value == parameterViewModel.InitValue) == null)
            {
                itemsSource.Add(new PV() { Name = pickerProps.GetDisplay(parameterViewModel.InitValue), Value = parameterViewModel.InitValue});
            }

            ComboBox comboxControl = new ComboBox
            {
                Height = TextBoxComboboxControlHeight
            };
            parameterViewModel.RelatedControl = comboxControl;
            comboxControl.DataContext = parameterViewModel;
            comboxControl.SetValue(Grid.ColumnProperty, 1);
            comboxControl.SetValue(Grid.RowProperty, rowNumber);
            comboxControl.IsEditable = false;
            comboxControl.Margin = _constMargin;
            comboxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            // Items display their Name and select by their Value. SelectedValue is bound to the
            // view model's Value, so Value holds the underlying value string, not the PV object.
            comboxControl.DisplayMemberPath = "Name";
            comboxControl.SelectedValuePath = "Value";
            
            var binding = new System.Windows.Data.Binding("Value");
            comboxControl.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,binding);
            comboxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            // The mapping helper is stored in Tag, so code that holds the combo box can reach the
            // same mapping.
            comboxControl.Tag = pickerProps;
            comboxControl.ItemsSource = itemsSource;
            #region init values

            // A missing InitValue was appended above, so whenever InitValue is non-null this
            // ordinal search finds it and Value receives that item's Value string.
            if (parameterViewModel.InitValue != null)
            {
                if (itemsSource != null)
                {
                    foreach (PV val in itemsSource)
                    {
                        if (string.Compare(val.Value, parameterViewModel.InitValue, StringComparison.Ordinal) == 0)
                        {
                            parameterViewModel.Value = val.Value;
                            break;
                        }
                    }
                }
            }
            #endregion

            // SourceSontrol is set to the same combo box instance as RelatedControl.
            parameterViewModel.SourceSontrol = comboxControl;

            return comboxControl;
        }
        /// <summary>
        /// CreatePVComboBoxControl.
        /// </summary>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        /// <param name="itemsSource"></param>
        /// <param name="isEditable"></param>
        /// <returns></returns>
        static ComboBox CreatePVComboBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber, IEnumerable itemsSource, bool isEditable)
        {
            // Combo box over PV items whose SelectedValue drives Value. It is used for lists built
            // from ExtendedPossibleValues or PossibleValues when they are neither credentials nor
            // mapped options.
            ComboBox comboxControl = new ComboBox
            {
                Height = TextBoxComboboxControlHeight
            };
            parameterViewModel.RelatedControl = comboxControl;
            comboxControl.DataContext = parameterViewModel;
            comboxControl.SetValue(Grid.ColumnProperty, 1);
            comboxControl.SetValue(Grid.RowProperty, rowNumber);
            comboxControl.IsEditable = isEditable;
            comboxControl.Margin = _constMargin;
            comboxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));


            // When the box is editable, the typed text goes to ComboManualValue on every
            // keystroke, separately from Value, which follows SelectedValue only. Text search
            // matches case-sensitively, so typing "a" does not jump to an item that starts with
            // "A".
            if (isEditable)
            {
                var bindingManual = new System.Windows.Data.Binding("ComboManualValue")
                { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
                comboxControl.SetBinding(System.Windows.Controls.ComboBox.TextProperty, bindingManual);
                comboxControl.IsTextSearchEnabled = true;
                comboxControl.IsTextSearchCaseSensitive = true;
            }
            // The Name of each item is shown and its Value is selected. These paths only work
            // because the creators pass lists of PV items.
            comboxControl.DisplayMemberPath = "Name";
            comboxControl.SelectedValuePath = "Value";
            comboxControl.ItemsSource = itemsSource;

            var binding = new System.Windows.Data.Binding("Value");
            comboxControl.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
                binding);
            comboxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            // The comma-separated ValuePickerOption is searched for a "restricted" entry in any
            // letter case. For example, "multiple,Restricted" makes the box read-only: in editable
            // mode the user can still choose from the list but cannot type into it.
            bool provideFilteringBackgroundWaterMark = false;
            if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption))
            {
                provideFilteringBackgroundWaterMark = parameterViewModel.ValuePickerOption.Split(',').Contains("restricted", StringComparer.OrdinalIgnoreCase);
            }
            if (provideFilteringBackgroundWaterMark)
            {
                comboxControl.IsReadOnly = true;
            }

            #region init values

            // Preselection happens only when the items are a List<PV>; any other IEnumerable
            // leaves Value as it is. The match is ordinal and case-sensitive, and Value receives
            // the matched item's Value string.
            if (parameterViewModel.InitValue != null)
            {
                if (itemsSource is List<PV> psValues)
                {
                    foreach (PV val in psValues)
                    {
                        if (string.Compare(val.Value, parameterViewModel.InitValue, StringComparison.Ordinal) == 0)
                        {
                            parameterViewModel.Value = val.Value;
                            break;
                        }
                    }
                }
            }

            #endregion

            parameterViewModel.SourceSontrol = comboxControl;

            return comboxControl;
        }

        private static MultipleSelectionControl CreateMultiSelectComboControl(ParameterExtViewModel parameterViewModel, int rowNumber, IEnumerable itemsSource)
        {
            // Wraps a MultipleSelectionControl for [Flags] enum parameters. Its inner
            // comboxParameter lists the enum members, and its Text is written to Value on every
            // change.
            MultipleSelectionControl multiselectControl = new MultipleSelectionControl();
            parameterViewModel.RelatedControl = multiselectControl;
            multiselectControl.DataContext = parameterViewModel;
            multiselectControl.SetValue(Grid.ColumnProperty, 1);
            multiselectControl.SetValue(Grid.RowProperty, rowNumber);
            multiselectControl.Margin = _constMargin;
            multiselectControl.comboxParameter.ItemsSource = itemsSource;
            multiselectControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            var binding = new System.Windows.Data.Binding("Value")
            {
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            };
            multiselectControl.comboxParameter.SetBinding(System.Windows.Controls.ComboBox.TextProperty, binding);
            // This automation id is formatted without a culture argument and uses the prefix
            // "combox", so a parameter named Options gives comboxOptions.
            multiselectControl.SetValue(AutomationProperties.AutomationIdProperty, string.Format("combox{0}", parameterViewModel.Name));
            multiselectControl.comboxParameter.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            // The multi-value button gets a generated tooltip that also serves as its automation
            // name, for example "Select multiple values for Options".
            string tooltip = string.Format(CultureInfo.CurrentUICulture, "Select multiple values for {0}",
                parameterViewModel.Name);
            multiselectControl.multipleValueButton.SetValue(System.Windows.FrameworkElement.ToolTipProperty, tooltip);
            multiselectControl.multipleValueButton.SetValue(AutomationProperties.NameProperty, tooltip);
            // InitValue is copied into Value as raw text, and the inner combo box then shows it
            // through its Text binding.
            if (parameterViewModel.InitValue != null)
            {
                parameterViewModel.Value = parameterViewModel.InitValue;
            }
            return multiselectControl;
        }


        private static System.Windows.Controls.Grid CreateXmlConfiguredControl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // Cell for the XML-configured parameter: a hidden, read-only text box bound to Value,
            // and a text block that only reports whether a value exists. The caller adds a picker
            // button next to it.
            System.Windows.Controls.Grid gridControl = new System.Windows.Controls.Grid()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            gridControl.SetValue(Grid.ColumnProperty, 1);
            gridControl.SetValue(Grid.RowProperty, rowNumber);
            System.Windows.Controls.ColumnDefinition colDefin1 = new System.Windows.Controls.ColumnDefinition();
            System.Windows.Controls.ColumnDefinition colDefin2 = new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            };
            gridControl.ColumnDefinitions.Add(colDefin1);
            gridControl.ColumnDefinitions.Add(colDefin2);

            //textbox
            TextBox textBoxControl = new TextBox
            {
                Height = TextBoxComboboxControlHeight
            };
            parameterViewModel.RelatedControl = textBoxControl;

            // The inner grid has columns but no row definitions, so row 0 and row 1 both fall into
            // the single implicit row. The text box and the text block therefore overlap in column
            // 0.
            Grid.SetRow(textBoxControl, 0);
            textBoxControl.DataContext = parameterViewModel;
            textBoxControl.Margin = _constMargin;
            textBoxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            // Hidden rather than Collapsed keeps the text box's space in the layout, while the
            // text block is what shows.
            textBoxControl.Visibility = Visibility.Hidden;
            textBoxControl.HorizontalAlignment = HorizontalAlignment.Stretch;
            textBoxControl.IsReadOnly = true;
            // The binding writes on every change, so Value and the hidden text stay equal even
            // though the user cannot type here.
            var bindingText = new System.Windows.Data.Binding("Value"){ UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
            textBoxControl.SetBinding(System.Windows.Controls.TextBox.TextProperty, bindingText);
            textBoxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            gridControl.Children.Add(textBoxControl);

            //standard: text block
            TextBlock textblockControl = new TextBlock();
            Grid.SetRow(textblockControl, 1);
            textblockControl.DataContext = parameterViewModel;
            textblockControl.Margin = _constMargin;
            textblockControl.Visibility = Visibility.Visible;
            // The status text is assigned once, from InitValue: null or whitespace gives "<Not
            // Configured>" and anything else gives "<Configured>". It is not bound, so later
            // changes to Value do not update it.
            textblockControl.Text = "<Configured>";
            if (string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                textblockControl.Text = "<Not Configured>";
            }
            textblockControl.VerticalAlignment = VerticalAlignment.Center;
            gridControl.Children.Add(textblockControl);

            // The raw InitValue goes into Value unchanged, including an empty string, which shows
            // "<Not Configured>" above.
            if (parameterViewModel.InitValue != null)
            {
                parameterViewModel.Value = parameterViewModel.InitValue;
            }

            return gridControl;
        }

        private static Grid CreateCredentialTextBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber, bool addClearButton = false)
        {
            // Value cell for values that a picker normally fills, such as credentials, filter
            // pickers and group pickers. It holds a text box and an overlapping text block in
            // column 0 of an inner grid.
            Grid gridControl = new Grid
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            gridControl.SetValue(Grid.ColumnProperty, 1);
            gridControl.SetValue(Grid.RowProperty, rowNumber);
            System.Windows.Controls.ColumnDefinition colDefin1 = new System.Windows.Controls.ColumnDefinition();
            System.Windows.Controls.ColumnDefinition colDefin2 = new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            };
            System.Windows.Controls.ColumnDefinition colDefinClear = new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            };
            gridControl.ColumnDefinitions.Add(colDefin1);
            gridControl.ColumnDefinitions.Add(colDefin2);
            // The third Auto column is added only together with the clear button, which goes into
            // column 2. Without the button the grid has two columns and column 1 stays empty.
            if (addClearButton)
            {
                gridControl.ColumnDefinitions.Add(colDefinClear);
            }

            //textbox
            TextBox textBoxControl = new TextBox
            {
                Height = TextBoxComboboxControlHeight
            };
            parameterViewModel.RelatedControl = textBoxControl;

            Grid.SetColumn(textBoxControl, 0);
            textBoxControl.DataContext = parameterViewModel;
            textBoxControl.Margin = _constMargin;
            textBoxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            // Visibility is bound to ShowMainControl for the text box and to
            // ShowAlternativeControl for the text block. The view model's two properties decide
            // which of the two overlapping elements the user sees.
            textBoxControl.SetBinding(System.Windows.Controls.TextBox.VisibilityProperty,
                new System.Windows.Data.Binding("ShowMainControl"));
            textBoxControl.HorizontalAlignment = HorizontalAlignment.Stretch;

            // A "restricted" option makes the text box read-only, so the value can then change
            // only through the picker or the view model.
            bool provideFilteringBackgroundWaterMark = false;
            if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption))
            {
                provideFilteringBackgroundWaterMark = parameterViewModel.ValuePickerOption.Split(',').Contains("restricted", StringComparer.OrdinalIgnoreCase);
            }
            if (provideFilteringBackgroundWaterMark)
            {
                textBoxControl.IsReadOnly = true;
            }
            // The text box writes to Value on every keystroke instead of waiting for focus loss.
            var bindingText = new System.Windows.Data.Binding("Value") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
            textBoxControl.SetBinding(System.Windows.Controls.TextBox.TextProperty, bindingText);
            textBoxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            gridControl.Children.Add(textBoxControl);

            TextBlock textblockControl = new TextBlock();
            Grid.SetColumn(textblockControl, 0);
            textblockControl.DataContext = parameterViewModel;
            textblockControl.Margin = _constMargin;
            textblockControl.SetBinding(System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("ShowAlternativeControl"));
            // The text block shows AlternativeValue, not Value, so the view model can display
            // different text from the stored value.
            var bindingAlternativeText = new System.Windows.Data.Binding("AlternativeValue") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
            textblockControl.SetBinding(System.Windows.Controls.TextBlock.TextProperty, bindingAlternativeText);
            textblockControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);
            textblockControl.VerticalAlignment = VerticalAlignment.Center;
            gridControl.Children.Add(textblockControl);

            // Optional "X" button bound to ValuePickerClearCommand. Its visibility follows
            // ShowClearControl on the same view model.
            if (addClearButton)
            {
                var buttonClear = new Button
                {
                    Content = "X",
                    ToolTip = "Clear",
                    DataContext = parameterViewModel,
                    Width = 20,
                    Height = 20
                };
                Grid.SetColumn(buttonClear, 2);
                buttonClear.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new System.Windows.Data.Binding("ValuePickerClearCommand"));
                buttonClear.SetBinding(System.Windows.Controls.TextBox.VisibilityProperty,
                    new System.Windows.Data.Binding("ShowClearControl"));
                buttonClear.Foreground = System.Windows.Media.Brushes.Black;
                buttonClear.FontWeight = System.Windows.FontWeights.Bold;
                buttonClear.BorderThickness = zeroThickness;
                buttonClear.Background = System.Windows.Media.Brushes.White;
                gridControl.Children.Add(buttonClear);
            }


            // The raw InitValue becomes Value, and the text box shows it through its binding.
            if (parameterViewModel.InitValue != null)
            {
                parameterViewModel.Value = parameterViewModel.InitValue;
            }

            return gridControl;
        }
        private static Grid CreateGroupPickerTextBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // Group and object pickers reuse the credential cell with the clear button turned on.
            return CreateCredentialTextBoxControl(parameterViewModel, rowNumber, true);
        }

        /// <summary>
        /// CreateCredentialPVComboBoxControl (credential or editable or passwordOnly).
        /// </summary>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        /// <param name="itemsSource"></param>
        /// <param name="isEditable"></param>
        /// <param name="passwordOnly"></param>
        /// <returns></returns>
        private static Grid CreateCredentialPVComboBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber, IEnumerable itemsSource, bool isEditable, bool passwordOnly = false)
        {
            // Credential version of the PV combo box. The combo box and an AlternativeValue text
            // block share one cell, and ShowMainControl and ShowAlternativeControl decide which of
            // them is visible.
            Grid gridControl = new Grid();
            gridControl.SetValue(Grid.ColumnProperty, 1);
            gridControl.SetValue(Grid.RowProperty, rowNumber);
            gridControl.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Controls.ColumnDefinition colDefin1 = new System.Windows.Controls.ColumnDefinition();
            System.Windows.Controls.ColumnDefinition colDefin2 = new System.Windows.Controls.ColumnDefinition
            {
                Width = System.Windows.GridLength.Auto
            };
            gridControl.ColumnDefinitions.Add(colDefin1);
            gridControl.ColumnDefinitions.Add(colDefin2);
            //comboxControl
            ComboBox comboxControl = new ComboBox
            {
                Height = TextBoxComboboxControlHeight
            };
            parameterViewModel.RelatedControl = comboxControl;

            // As in the XML cell, the grid has no row definitions, so rows 0 and 1 overlap in the
            // one implicit row.
            Grid.SetRow(comboxControl, 0);
            comboxControl.DataContext = parameterViewModel;
            comboxControl.IsEditable = isEditable;
            comboxControl.Margin = new Thickness(2);
            comboxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            comboxControl.HorizontalAlignment = HorizontalAlignment.Stretch;
            // An editable box sends typed text to ComboManualValue as it changes, while Value
            // follows SelectedValue only.
            if (isEditable)
            {
                var bindingManual = new System.Windows.Data.Binding("ComboManualValue")
                { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
                comboxControl.SetBinding(System.Windows.Controls.ComboBox.TextProperty, bindingManual);
                comboxControl.IsTextSearchEnabled = true;
                comboxControl.IsTextSearchCaseSensitive = true;
            }
            comboxControl.DisplayMemberPath = "Name";
            comboxControl.SelectedValuePath = "Value";
            comboxControl.ItemsSource = itemsSource;
            comboxControl.SetBinding(System.Windows.Controls.TextBox.VisibilityProperty, new System.Windows.Data.Binding("ShowMainControl"));
            var binding = new System.Windows.Data.Binding("Value");
            comboxControl.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
                binding);
            comboxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            // A "restricted" option (any letter case) makes the box read-only, so only list
            // choices and the picker can change it.
            bool provideFilteringBackgroundWaterMark = false;
            if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption))
            {
                provideFilteringBackgroundWaterMark = parameterViewModel.ValuePickerOption.Split(',').Contains("restricted", StringComparer.OrdinalIgnoreCase);
            }
            if (provideFilteringBackgroundWaterMark)
            {
                comboxControl.IsReadOnly = true;
            }

            gridControl.Children.Add(comboxControl);

            //standard: text block
            TextBlock textblockControl = new TextBlock();
            Grid.SetRow(textblockControl, 1);
            textblockControl.DataContext = parameterViewModel;
            textblockControl.Margin = new Thickness(2);
            textblockControl.SetBinding(System.Windows.UIElement.VisibilityProperty,
                new System.Windows.Data.Binding("ShowAlternativeControl"));
            var bindingAlternativeText = new System.Windows.Data.Binding("AlternativeValue") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
            textblockControl.SetBinding(System.Windows.Controls.TextBlock.TextProperty, bindingAlternativeText);
            textblockControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);
            textblockControl.VerticalAlignment = VerticalAlignment.Center;
            gridControl.Children.Add(textblockControl);

            #region init values

            // Preselection has two stages. First InitValue is matched ordinally against the PV
            // values (only for a List<PV>). Then, if Value is still null, InitValue itself is
            // used, so a credential text that is not in the list, or an XML value whose name could
            // not be read, still reaches Value.
            if (parameterViewModel.InitValue != null)
            {
                if (itemsSource is List<PV> psValues)
                {
                    foreach (PV val in psValues)
                    {
                        if (string.Compare(val.Value, parameterViewModel.InitValue, StringComparison.Ordinal) == 0)
                        {
                            parameterViewModel.Value = val.Value;
                            break;
                        }
                    }
                }
            }

            if (parameterViewModel.InitValue != null && parameterViewModel.Value == null)
            {
                parameterViewModel.Value = parameterViewModel.InitValue;
            }
            #endregion

            // SourceSontrol points at the inner combo box, while the method returns the
            // surrounding grid.
            parameterViewModel.SourceSontrol = comboxControl;

            return gridControl;
        }

        static Expander CreateExpander(int rowNumber, string title, out Grid expanderGrid , bool expandedByDefault)
        {
            // Collapsible section spanning all four columns of its row. Its inner grid copies the
            // main layout: Auto for labels, star for value controls, then two Auto columns for the
            // picker and the alternative picker.
            Expander expander = new Expander
            {
            };
            expander.SetValue(Grid.ColumnProperty, 0);
            expander.SetValue(Grid.ColumnSpanProperty, 4);
            expander.SetValue(Grid.RowProperty, rowNumber);
            expander.Header = title;
            expander.Margin = _expanderMargin;
            expander. IsExpanded = expandedByDefault;
            // The inner grid is returned through the out parameter with no rows; the caller fills
            // it by calling AddParameterToGrid with its own row counter starting at 0.
            expanderGrid = new Grid();
            expanderGrid.Margin = _expanderGrid;
            expanderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            expanderGrid.ColumnDefinitions.Add(new ColumnDefinition { });
            expanderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            expanderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto});
            expander.Content = expanderGrid;

            return expander;
        }

        static TextBlock CreateInfoTextBlock(ParameterExtViewModel parameterViewModel, int rowNumber, bool top)
        {
            // Gray, wrapping note shown above (top true) or below a parameter. It sits in column 1
            // by default, so it lines up with the value control.
            TextBlock infoTbk = new TextBlock();
            infoTbk.SetValue(Grid.ColumnProperty, 1);
            infoTbk.SetValue(Grid.RowProperty, rowNumber);
            infoTbk.Margin = top ? _topInfoMargin : _bottomInfoMargin;
            infoTbk.Foreground = System.Windows.Media.Brushes.Gray;
            // For bool parameters the note spans columns 0 to 2 and is indented 25 units, because
            // the bool check box spans those same columns.
            if (parameterViewModel.Parameter.ParameterType == typeof(bool))
            {
                infoTbk.SetValue(Grid.ColumnProperty, 0);
                infoTbk.SetValue(Grid.ColumnSpanProperty, 3);
                infoTbk.Margin = _topInfoBoolMargin;
            }

            infoTbk.TextWrapping = TextWrapping.Wrap;
            infoTbk.Text = top ? parameterViewModel.TopInfoText : parameterViewModel.BottomInfoText;
            // Text that starts with "<<<" becomes a bold header on a light gray band across
            // columns 0 to 2. TrimStart removes every leading '<', so "<<<General settings" shows
            // as "General settings". This styling replaces the bool layout set above.
            if (infoTbk.Text != null && infoTbk.Text.StartsWith("<<<"))
            {
                infoTbk.Background = GrayLightBrush;
                infoTbk.Margin = _topSectionInfoMargin;
                infoTbk.VerticalAlignment = VerticalAlignment.Center;
                infoTbk.Text = infoTbk.Text.TrimStart('<');
                infoTbk.FontSize = 13;
                infoTbk.Height = 28;
                infoTbk.SetValue(Grid.ColumnSpanProperty, 3);
                infoTbk.SetValue(Grid.ColumnProperty, 0);
                infoTbk.FontWeight = System.Windows.FontWeights.Bold;
                infoTbk.Foreground = System.Windows.Media.Brushes.Black;
                infoTbk.Padding = _topSectionInfoPadding;
            }
            return infoTbk;
        }

        /// <summary>
        /// CreateTextBoxControl.
        /// </summary>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        /// <returns></returns>
        static Control CreateTextBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // An AUInheritance entry in the comma-separated ValuePickerOption switches to a
            // MultiLineAUCtrl. The entry is split on '~' after the word "comma" is replaced by
            // ',', so a comma separator can be written inside a comma-separated option string.
            // Only an entry of exactly four pieces is used: marker, analytic id, placeholder and
            // separator. For example, "AUInheritance~id1~{name}~comma" gives the separator ",".
            // Entries of any other length are skipped, and if none fits, a plain text box is built
            // below.
            if (parameterViewModel != null && !string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption) && parameterViewModel.ValuePickerOption.IndexOf("AUInheritance") != -1)
            {

                string[] parameters = parameterViewModel.ValuePickerOption.Split(',');

                foreach (var part in parameters)
                {
                    if(part.StartsWith("AUInheritance"))
                    {
                        string[] aiParams = part.Replace("comma", ",").Split('~');
                        if (aiParams.Count() == 4)
                        {
                            string analyticId = aiParams[1];
                            string auNamePlaceHolder = aiParams[2];
                            string auSelectedSeperator = aiParams[3];

                            MultiLineAUCtrl control = new MultiLineAUCtrl();
                            parameterViewModel.RelatedControl = control;

                            var vm = new MultiLineAUCtrlVM(parameterViewModel, analyticId, auNamePlaceHolder, auSelectedSeperator);

                            // Sends the control's text to the parameter: when Mode or EnteredText
                            // changes, Value takes vm.FixedText. The inequality check skips writes
                            // that would not change Value. Value must hold a string or null,
                            // because it is cast directly.
                            vm.PropertyChanged += (object  o , System.ComponentModel.PropertyChangedEventArgs e) =>
                            {
                                if(e != null)
                                {
                                    if(e.PropertyName == "Mode" || e.PropertyName == "EnteredText")
                                    {
                                        if(vm.FixedText != (string)parameterViewModel.Value)
                                                parameterViewModel.Value = vm.FixedText;
                                    }
                                }
                            };

                            // Sends every later change of Value back into the control through
                            // SetFromPicker, so a picker result or the initial value appears in
                            // the control. Together with the handler above, this gives a two-way
                            // link between the two view models.
                            parameterViewModel.PropertyChanged += (object o, System.ComponentModel.PropertyChangedEventArgs e) =>
                            {
                                if(e != null && e.PropertyName == "Value")
                                {
                                    vm.SetFromPicker((string)parameterViewModel.Value);
                                }
                            };

                            control.DataContext = vm;
                            control.Margin = _constMargin;
                            control.SetValue(Grid.ColumnProperty, 1);
                            control.SetValue(Grid.RowProperty, rowNumber);
                            control.SetValue(System.Windows.Automation.AutomationProperties.AutomationIdProperty, string.Format(System.Globalization.CultureInfo.CurrentCulture, "txt{0}", parameterViewModel.Name));
                            // A non-blank InitValue is trimmed and written to Value, which the
                            // handler above passes to SetFromPicker. Initialzed is set only after
                            // this step.
                            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
                            {
                                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
                            }

                            vm.Initialzed = true;

                            return control;
                        }
                    }
                }
            }





            // Plain text box path, taken when no AUInheritance entry applied.
            TextBox textBoxControl = new TextBox
            {
                Height = TextBoxComboboxControlHeight
            };
            parameterViewModel.RelatedControl = textBoxControl;
            textBoxControl.DataContext = parameterViewModel;
            textBoxControl.SetValue(Grid.ColumnProperty, 1);
            textBoxControl.SetValue(Grid.RowProperty, rowNumber);
            textBoxControl.Margin = _constMargin;

            textBoxControl.AcceptsReturn = false;
            textBoxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            // Value is updated on every keystroke.
            var binding = new System.Windows.Data.Binding("Value")
            { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
            textBoxControl.SetBinding(System.Windows.Controls.TextBox.TextProperty, binding);
            textBoxControl.SetValue(AutomationProperties.AutomationIdProperty, string.Format(System.Globalization.CultureInfo.CurrentCulture, "txt{0}", parameterViewModel.Name));
            textBoxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);
            // Array types are reduced to their element type, so ScriptBlock[] or a dictionary
            // array is treated like a single ScriptBlock or dictionary in the multi-line check
            // below.
            Type currentType = parameterViewModel.Parameter.ParameterType;
            if (currentType.IsArray)
            {
                currentType = currentType.GetElementType();
            }

            //multi-line
            const double multiLineTag = 4d;
            bool multiLine = false;
            bool provideFilteringBackgroundWaterMark = false;
            // Both option strings are comma lists searched for "multiple" and "restricted" in any
            // letter case. When AltValuePickerOptions is set, its result replaces the one from
            // ValuePickerOption instead of adding to it: ValuePickerOption "multiple" with
            // AltValuePickerOptions "restricted" gives a single-line, read-only box. A ValuePicker
            // of exactly "SelectUsersEmailsMF" is always single-line.
            if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption))
            {
                string[] pickerOptions = parameterViewModel.ValuePickerOption.Split(',');
                multiLine = pickerOptions.Contains("multiple", StringComparer.OrdinalIgnoreCase);
                if (parameterViewModel.ValuePicker == "SelectUsersEmailsMF")
                {
                    multiLine = false;
                }
                provideFilteringBackgroundWaterMark = pickerOptions.Contains("restricted", StringComparer.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrWhiteSpace(parameterViewModel.AltValuePickerOptions))
            {
                string[] altPickerOptions = parameterViewModel.AltValuePickerOptions.Split(',');
                multiLine = altPickerOptions.Contains("multiple", StringComparer.OrdinalIgnoreCase);
                if (parameterViewModel.ValuePicker == "SelectUsersEmailsMF")
                {
                    multiLine = false;
                }
                provideFilteringBackgroundWaterMark = altPickerOptions.Contains("restricted", StringComparer.OrdinalIgnoreCase);
            }

            // The two script-condition parameter names, ScriptBlock types, IDictionary types and
            // the "multiple" option all get a wrapping, scrolling text box that accepts Enter.
            bool multilineScriptBlock = (parameterViewModel.Name == "ExecuteIfSuccess" || parameterViewModel.Name == "ExecuteIf");
            if (currentType == typeof(ScriptBlock) || typeof(IDictionary).IsAssignableFrom(currentType)
               || multiLine || multilineScriptBlock)
            {
                textBoxControl.TextWrapping = TextWrapping.Wrap;
                textBoxControl.AcceptsReturn = true;
                textBoxControl.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                textBoxControl.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                if (multiLine)
                {
                    // Tag holds the height multiplier that MultiLineTextBox_Loaded reads: 4 for
                    // "multiple", and 6 when Tag stays null. The value must be a boxed double,
                    // because the handler unboxes it as one.
                    textBoxControl.Tag = multiLineTag;
                }
                // The final height depends on the measured height, so it is set in the Loaded
                // handler after layout.
                textBoxControl.Loaded += MultiLineTextBox_Loaded;
                textBoxControl.HorizontalContentAlignment = HorizontalAlignment.Left;
                textBoxControl.VerticalContentAlignment = VerticalAlignment.Top;
            }

            if (provideFilteringBackgroundWaterMark)
            {
                textBoxControl.IsReadOnly = true;
            }

            #region init values

            // InitValue goes into Value as raw text.
            if (parameterViewModel.InitValue != null)
            {
                parameterViewModel.Value = parameterViewModel.InitValue;
            }
            #endregion

            return textBoxControl;
        }

        /// <summary>
        /// CreateCheckBoxControl.
        /// </summary>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        /// <returns></returns>
        static Control CreateCheckBoxControl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // Check box for bool parameters. Unlike CreateCheckBox, it shows Label as its content
            // and spans columns 0 to 2, which is why CreateAndAddLabel skips the label for bool
            // parameters.
            CheckBox checkBoxControl = new CheckBox
            {
                FontSize = 12
            };
            parameterViewModel.RelatedControl = checkBoxControl;
            checkBoxControl.DataContext = parameterViewModel;
            checkBoxControl.SetValue(Grid.ColumnProperty, 0);
            checkBoxControl.SetValue(Grid.ColumnSpanProperty, 3);
            checkBoxControl.SetValue(Grid.RowProperty, rowNumber);
            checkBoxControl.Margin = _checkBoxControlMargin;
            checkBoxControl.Content = parameterViewModel.Label;
            checkBoxControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            var binding = new System.Windows.Data.Binding("Value");
            // convertToBool is passed to ConditionalValueConverter. It is true when the first
            // ExtendedPossibleValues entry starts with "$" (such as "$true") or when the parameter
            // type is bool, and false otherwise.
            bool convertToBool = false;
            if (parameterViewModel.Parameter != null &&
                parameterViewModel.Parameter.ExtendedPossibleValues != null &&
                parameterViewModel.Parameter.ExtendedPossibleValues.Count > 0)
            {
                string val = parameterViewModel.Parameter.ExtendedPossibleValues[0].Value;
                if (val != null && val.StartsWith("$"))
                {
                    convertToBool = true;
                }
            }

            if (parameterViewModel.Parameter != null && parameterViewModel.Parameter.ParameterType == typeof(bool))
            {
                convertToBool = true;
            }

            binding.Converter = new Cyverex.PolicyManagerUI.Utils.ConditionalValueConverter(convertToBool);
            // A click updates Value immediately instead of on focus loss.
            binding.UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;
            checkBoxControl.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                binding);
            checkBoxControl.SetValue(AutomationProperties.AutomationIdProperty, string.Format(System.Globalization.CultureInfo.CurrentCulture, "txt{0}", parameterViewModel.Name));
            checkBoxControl.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);

            Type currentType = parameterViewModel.Parameter.ParameterType;
            // A "restricted" option disables the box completely, because a check box has no
            // read-only mode.
            if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption))
            {
                string[] pickerOptions = parameterViewModel.ValuePickerOption.Split(',');
                if (pickerOptions.Contains("restricted", StringComparer.OrdinalIgnoreCase))
                {
                    checkBoxControl.IsEnabled = false;
                }
            }

            #region init values

            // InitValue goes into Value as raw text, and IsChecked reads it through the converter
            // set on the binding above.
            if (parameterViewModel.InitValue != null)
            {
                parameterViewModel.Value = parameterViewModel.InitValue;
            }
            #endregion
            return checkBoxControl;
        }

        #endregion
        #region buttons
        static Control CreateManageAzureAUButtonControl(ParameterExtViewModel parameterViewModel, int rowNumber, string buttonName)
        {
            // Left-aligned button in the value column. The caller passes ValuePickerOption as the
            // caption, and Command is bound to CustomButtonCommand. No value is bound or
            // initialized for this parameter.
            System.Windows.Controls.Button btn = new System.Windows.Controls.Button();
            parameterViewModel.RelatedControl = btn;
            btn.DataContext = parameterViewModel;
            btn.SetValue(Grid.ColumnProperty, 1);
            btn.SetValue(Grid.RowProperty, rowNumber);
            btn.Height = 22;
            btn.Padding = new Thickness(10, 0, 10, 0);
            btn.Margin = _constBtnMargin;
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Content = buttonName;
            btn.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new System.Windows.Data.Binding("CustomButtonCommand"));
            btn.SetValue(AutomationProperties.NameProperty, parameterViewModel.Name);
            btn.SetValue(AutomationProperties.AutomationIdProperty, string.Format(System.Globalization.CultureInfo.CurrentCulture, "btn{0}", parameterViewModel.Name));
            return btn;
        }
        #endregion
        #region control extensions

        private static Control CreateLicenseOptionCtrl(ParameterExtViewModel parameterViewModel, int rowNumber, bool displayOnlyRoots = false, bool displayDoNotEnforse = false, bool displayAttrPolicyConfigurationControls = false, bool singleSelect = false, bool ignoreOptions = false)
        {
            // Creators in this region follow one order: set RelatedControl, call the view model's
            // Init method, then use the child view model that method prepared as DataContext. The
            // five flags are passed through unchanged.
            Control licenseOptionControl = new LicenseOptionControl();
            parameterViewModel.RelatedControl = licenseOptionControl;
            parameterViewModel.InitLicenseOptionViewModel(displayOnlyRoots, displayDoNotEnforse, displayAttrPolicyConfigurationControls, singleSelect, ignoreOptions);
            licenseOptionControl.DataContext = parameterViewModel.LicenseOptionViewModel;
            licenseOptionControl.Margin = _constMargin;
            licenseOptionControl.SetValue(Grid.ColumnProperty, 1);
            licenseOptionControl.SetValue(Grid.RowProperty, rowNumber);
            // Only a non-blank InitValue is copied, trimmed of surrounding whitespace; a blank one
            // leaves Value untouched.
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return licenseOptionControl;
        }
        private static Control CreateCheckTreeCtrl(ParameterExtViewModel parameterViewModel, int rowNumber, bool displayOnlyRoots = false, bool displayDoNotEnforse = false, bool displayAttrPolicyConfigurationControls = false, bool singleSelect = false, bool ignoreOptions = false)
        {
            Control checkTreeControl = new CheckTreeParamControl();
            // A parameter named LicenseOptions gets the CheckTreeParamControlAttrPolicy variant;
            // every other name gets CheckTreeParamControl. Both use CheckTreeXMLConfigViewModel.
            if (parameterViewModel.Name == "LicenseOptions")
            {
                checkTreeControl = new CheckTreeParamControlAttrPolicy();
            }
           
            parameterViewModel.RelatedControl = checkTreeControl;
            // InitCheckTreeXMLConfigVM runs before CheckTreeXMLConfigViewModel is read, so the
            // control gets whatever that call left there.
            parameterViewModel.InitCheckTreeXMLConfigVM(displayOnlyRoots, displayDoNotEnforse, displayAttrPolicyConfigurationControls, singleSelect, ignoreOptions);
            checkTreeControl.DataContext = parameterViewModel.CheckTreeXMLConfigViewModel;
            checkTreeControl.Margin = _constMargin;
            checkTreeControl.SetValue(Grid.ColumnProperty, 1);
            checkTreeControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return checkTreeControl;
        }

        private static LicensePriceControl CreateLicensePriceCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            LicensePriceControl licensePriceControl = new LicensePriceControl();
            parameterViewModel.RelatedControl = licensePriceControl;
            // InitLicensePriceVM runs before LicensePriceViewModel is read as DataContext.
            parameterViewModel.InitLicensePriceVM();
            licensePriceControl.DataContext = parameterViewModel.LicensePriceViewModel;
            licensePriceControl.Margin = _constMargin;
            licensePriceControl.SetValue(Grid.ColumnProperty, 1);
            licensePriceControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return licensePriceControl;
        }
        private static WorkItemNotificationCtrl CreateWorkItemNotificationCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            WorkItemNotificationCtrl workItemNotificationCtrl = new WorkItemNotificationCtrl();
            parameterViewModel.RelatedControl = workItemNotificationCtrl;
            // InitWorkItemNotificationVM runs before WorkItemNotificationViewModel is read, and a
            // non-blank InitValue is trimmed into Value afterwards.
            parameterViewModel.InitWorkItemNotificationVM();
            workItemNotificationCtrl.DataContext = parameterViewModel.WorkItemNotificationViewModel;
            workItemNotificationCtrl.Margin = _constMargin;
            workItemNotificationCtrl.SetValue(Grid.ColumnProperty, 1);
            workItemNotificationCtrl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return workItemNotificationCtrl;
        }

        private static LicenseQuotaControl CreateLicenseQuotaCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            LicenseQuotaControl licenseQuotaControl = new LicenseQuotaControl();
            parameterViewModel.RelatedControl = licenseQuotaControl;
            // InitLicenseQuotaVM runs before LicenseQuotaViewModel becomes the DataContext.
            parameterViewModel.InitLicenseQuotaVM();
            licenseQuotaControl.DataContext = parameterViewModel.LicenseQuotaViewModel;
            licenseQuotaControl.Margin = _constMargin;
            licenseQuotaControl.SetValue(Grid.ColumnProperty, 1);
            licenseQuotaControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return licenseQuotaControl;
        }

        private static AdminConsentControl CreateAdminConsentControlCtrl(ParameterExtViewModel parameterViewModel, int rowNumber, bool refreshControlValue)
        {
            // Unlike the other creators in this region, this one never copies InitValue. The
            // refresh flag computed in the data-context handler goes to InitAdminConsentControlVM
            // instead.
            AdminConsentControl adminConsentControl = new AdminConsentControl();
            parameterViewModel.RelatedControl = adminConsentControl;
            parameterViewModel.InitAdminConsentControlVM(refreshControlValue);
            adminConsentControl.DataContext = parameterViewModel.AdminConsentControlViewModel;
            adminConsentControl.Margin = _constMargin;
            adminConsentControl.SetValue(Grid.ColumnProperty, 1);
            adminConsentControl.SetValue(Grid.RowProperty, rowNumber);

            return adminConsentControl;
        }

        private static Control CreateLicenseFilterCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            LicenseFilterControl licenseFilterControl = new LicenseFilterControl();
            parameterViewModel.RelatedControl = licenseFilterControl;
            // InitLicenseFilterXMLConfigVM runs before LicenseFilterViewModel is read as
            // DataContext.
            parameterViewModel.InitLicenseFilterXMLConfigVM();
            licenseFilterControl.DataContext = parameterViewModel.LicenseFilterViewModel;
            licenseFilterControl.Margin = _constMargin;
            licenseFilterControl.SetValue(Grid.ColumnProperty, 1);
            licenseFilterControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return licenseFilterControl;
        }

        private static Control CreateLicenseFilterSimpleCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            LicenseFilterSimpleControl licenseFilterSimpleControl = new LicenseFilterSimpleControl();
            parameterViewModel.RelatedControl = licenseFilterSimpleControl;
            // InitLicenseFilterSimpleXMLConfigVM runs before LicenseFilterSimpleViewModel is read.
            parameterViewModel.InitLicenseFilterSimpleXMLConfigVM();
            licenseFilterSimpleControl.DataContext = parameterViewModel.LicenseFilterSimpleViewModel;
            licenseFilterSimpleControl.Margin = _constMargin;
            licenseFilterSimpleControl.SetValue(Grid.ColumnProperty, 1);
            licenseFilterSimpleControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return licenseFilterSimpleControl;
        }

        private static Control CreateVAUFilterCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            VAUFilterControl VAUFilterControl = new VAUFilterControl();
            parameterViewModel.RelatedControl = VAUFilterControl;
            // InitVAUFilterXMLConfigVM runs before VAUFilterViewModel becomes the DataContext.
            parameterViewModel.InitVAUFilterXMLConfigVM();
            VAUFilterControl.DataContext = parameterViewModel.VAUFilterViewModel;
            VAUFilterControl.Margin = _constMargin;
            VAUFilterControl.SetValue(Grid.ColumnProperty, 1);
            VAUFilterControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return VAUFilterControl;
        }

        private static Control CreateLicenseActionCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            LicenseActionControl licenseActionControl = new LicenseActionControl();
            parameterViewModel.RelatedControl = licenseActionControl;
            // InitLicenseActionXMLConfigVM runs before LicenseActionViewModel is read.
            parameterViewModel.InitLicenseActionXMLConfigVM();
            licenseActionControl.DataContext = parameterViewModel.LicenseActionViewModel;
            licenseActionControl.Margin = _constMargin;
            licenseActionControl.SetValue(Grid.ColumnProperty, 1);
            licenseActionControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return licenseActionControl;
        }

        private static ManagedDomainsControl CreateManagedDomainsControl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            ManagedDomainsControl managedDomainsControl = new ManagedDomainsControl();
            parameterViewModel.RelatedControl = managedDomainsControl;
            // InitManagedDomainsVM runs before ManagedDomainsViewModel becomes the DataContext.
            parameterViewModel.InitManagedDomainsVM();
            managedDomainsControl.DataContext = parameterViewModel.ManagedDomainsViewModel;
            managedDomainsControl.Margin = _constMargin;
            managedDomainsControl.SetValue(Grid.ColumnProperty, 1);
            managedDomainsControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return managedDomainsControl;
        }
        private static PasswordPolicyControl CreatePasswordPolicyCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            PasswordPolicyControl passwordPolicyControl = new PasswordPolicyControl();
            parameterViewModel.RelatedControl = passwordPolicyControl;
            // InitPasswordPolicyVM runs first; the DataContext then comes from the view model's
            // PasswordPolicyControl property.
            parameterViewModel.InitPasswordPolicyVM();
            passwordPolicyControl.DataContext = parameterViewModel.PasswordPolicyControl;
            passwordPolicyControl.Margin = _constMargin;
            passwordPolicyControl.SetValue(Grid.ColumnProperty, 1);
            passwordPolicyControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return passwordPolicyControl;
        }
        private static Control CreateForestMappingCtrl(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // Chosen for a "CrossServiceSearchCtrl" picker; InitForestMappingViewModel runs before
            // ForestMappingViewModel is read.
            Control forestMappingControl = new ForestMappingControl();
            parameterViewModel.RelatedControl = forestMappingControl;
            parameterViewModel.InitForestMappingViewModel();
            forestMappingControl.DataContext = parameterViewModel.ForestMappingViewModel;
            forestMappingControl.Margin = _constMargin;
            forestMappingControl.SetValue(Grid.ColumnProperty, 1);
            forestMappingControl.SetValue(Grid.RowProperty, rowNumber);
            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue))
            {
                parameterViewModel.Value = parameterViewModel.InitValue.Trim();
            }
            return forestMappingControl;
        }

        #endregion


        #region event handlers
        private static void MultiLineTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes a multi-line text box once, on its first Loaded: height = max(ActualHeight,
            // 22) × multiplier, where the multiplier is the double in Tag, or 6 when Tag is null.
            // A box 24 high becomes 144 tall, or 96 with Tag 4. The handler unsubscribes first, so
            // a later Loaded (for example after the box is added to a tree again) does not
            // multiply the already enlarged height.
            var tbox = (TextBox)sender;
            tbox.Loaded -= MultiLineTextBox_Loaded;
            double height = tbox.ActualHeight;
            if (height < 22)
            {
                height = 22;
            }
            tbox.Height = height * (tbox.Tag == null ? 6 : (double)tbox.Tag);
        }
        private void ExtParameterSetControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Old children and row definitions are removed first, so nothing from a previous
            // parameter set remains. A DataContext that is null or not a ParameterSetExtViewModel
            // leaves the grid empty.
            MainGrid.Children.Clear();
            MainGrid.RowDefinitions.Clear();
            var paramSview = e.NewValue as ParameterSetExtViewModel;
            if (paramSview == null)
            {
                return;
            }

            // WasInitialized stays false for the whole build, while many creators write InitValue
            // into Value, and is set to true only at the end.
            paramSview.WasInitialized = false;
            CurrentParameterSetViewModel = paramSview;

            // First-level grouping by ParentGroupName, with a blank name becoming the key "*". The
            // parent groups are laid out one after another into MainGrid, in the order the
            // dictionary returns its values.
            var groupDict = new Dictionary<string, List<ParameterExtViewModel>>();
            foreach (ParameterExtViewModel parameterViewModel in paramSview.Parameters)
            {
                string parentGroupName = string.IsNullOrWhiteSpace(parameterViewModel.ParentGroupName) ? "*" : parameterViewModel.ParentGroupName;
                if (!groupDict.ContainsKey(parentGroupName))
                {
                    groupDict[parentGroupName] = new List<ParameterExtViewModel>();
                }
                groupDict[parentGroupName].Add(parameterViewModel);
            }

            // rowPos counts MainGrid rows across all parent groups. AddParameterToGrid and the
            // expander code below both advance it.
            int rowPos = 0;
            foreach (List<ParameterExtViewModel> levelOneParameterGroup in groupDict.Values)
            {
                List<ParameterExtViewModel> rootLevelParameters = new List<ParameterExtViewModel>();
                List<ParameterExtViewModel> expendableParameters = new List<ParameterExtViewModel>();
                Dictionary<string, List<ParameterExtViewModel>> levelTwoParameterGroup = new Dictionary<string, List<ParameterExtViewModel>>();
                HashSet<string> defaultExpandedSections = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                // Splits a parent group three ways by GroupName. A blank name puts the parameter
                // in the rows at the top. A name ending in "*" puts it in the rows after all
                // sections. Any other name puts it in an expander keyed by the trimmed,
                // lower-cased name. For example, "Advanced" and " advanced " share the key
                // "advanced", while "Other*" becomes a trailing row with no expander.
                for (int i = 0; i < levelOneParameterGroup.Count; i++)
                {
                    var parViewModel = levelOneParameterGroup[i];
                    string groupName = parViewModel.GroupName;
                    if (string.IsNullOrWhiteSpace(groupName))
                    {
                        rootLevelParameters.Add(parViewModel);
                    }
                    else
                    {
                        string normalizedGroupName = groupName.Trim().ToLower();
                        if (normalizedGroupName.EndsWith("*"))
                        {
                            expendableParameters.Add(parViewModel);
                        }
                        else
                        {
                            if (!levelTwoParameterGroup.ContainsKey(normalizedGroupName))
                            {
                                levelTwoParameterGroup[normalizedGroupName] = new List<ParameterExtViewModel>();
                            }

                            levelTwoParameterGroup[normalizedGroupName].Add(parViewModel);
                            // A section opens expanded if any one of its members has
                            // IsGroupExpanded set.
                            if (parViewModel.IsGroupExpanded)
                            {
                                defaultExpandedSections.Add(normalizedGroupName);
                            }
                        }
                    }
                }


                // When this parent group contains an admin consent control, the credentials
                // parameter is found by name, ignoring case. The search looks at the top rows
                // first, then sections, then trailing rows. This happens before the group's rows
                // are built, so the flag applies to the admin consent control created in this
                // group.
                if (rootLevelParameters.Any(a => IsAdminConsentControl(a)) || levelTwoParameterGroup.SelectMany(a => a.Value).Any(a => IsAdminConsentControl(a)) || expendableParameters.Any(a => IsAdminConsentControl(a)))
                {
                    ParameterExtViewModel vmodelCredentials = rootLevelParameters.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals("Office365_Credentials", a.Name));
                    if (vmodelCredentials == null)
                    {
                        vmodelCredentials = levelTwoParameterGroup.SelectMany(a => a.Value).FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals("Office365_Credentials", a.Name));
                    }
                    if(vmodelCredentials == null)
                    {
                        vmodelCredentials = expendableParameters.FirstOrDefault(a => StringComparer.OrdinalIgnoreCase.Equals("Office365_Credentials", a.Name));
                    }
                    
                    // The flag is true only when that parameter's InitValue contains
                    // "<Credential". A missing parameter or a null InitValue makes it false.
                    this.needRefreshAdminConsentControl = vmodelCredentials?.InitValue?.ToString()?.Contains("<Credential") == true;
                }

                if (rootLevelParameters.Count > 0)
                {
                    foreach (var parVM in rootLevelParameters )
                    {
                        // Rows without a group come first and advance the shared rowPos.
                        this.AddParameterToGrid(MainGrid, parVM, ref rowPos);
                    }
                }


                //groups
                foreach (var keyValuePair in levelTwoParameterGroup)
                {
                    // The section title is the GroupName as written on its first member. The set
                    // compares ignoring case, so it finds the lower-cased key when the name has no
                    // surrounding spaces.
                    string groupName = keyValuePair.Value[0].GroupName;
                    // A section takes only one MainGrid row, holding the expander. Its parameters
                    // go into the expander's own grid, with rows numbered from internalRowPos 0.
                    MainGrid.RowDefinitions.Add(this.CreateNewRow());

                    Grid parentGroupGrid;
                    var expander = CreateExpander(rowPos, groupName, out parentGroupGrid, defaultExpandedSections.Contains(groupName));
                    this.AddControlToGrid(MainGrid, expander);
                    rowPos++;
                    int internalRowPos = 0;

                    foreach (ParameterExtViewModel parVM in keyValuePair.Value)
                    {
                        this.AddParameterToGrid(parentGroupGrid, parVM, ref internalRowPos);
                    }

                }
                //canBeMoved to the bottom
                if (expendableParameters.Count > 0)
                {
                    foreach (var parVM in expendableParameters)
                    {
                        // Names ending in "*" are placed after every section of this parent group,
                        // straight into MainGrid.
                        this.AddParameterToGrid(MainGrid, parVM, ref rowPos);
                    }
                }
            }
            paramSview.WasInitialized = true;
        }


        internal static bool IsAdminConsentControl(ParameterExtViewModel parameterViewModel)
        {
            return !string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("AdminConsentControl");
        }
        /// <summary>
        /// AddParameterToGrid.
        /// </summary>
        /// <param name="parentGrid"></param>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowPos"></param>
        private void AddParameterToGrid(Grid parentGrid, ParameterExtViewModel parameterViewModel, ref int rowPos)
        {
            // Lays out one parameter starting at rowPos and leaves rowPos at the next free row. An
            // empty grid first gets a spacer row at least 10 units high, so the first parameter
            // lands on row 1. Without notes, starting from 0: spacer on row 0, parameter on row 1,
            // spacer on row 2, and rowPos ends at 3. With both notes: top note on row 1, control
            // on row 2, bottom note on row 3, spacer on row 4, and rowPos ends at 5.
            if (rowPos == 0)
            {
                parentGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto, MinHeight = 10 });
                rowPos++;
            }

            // This is the parameter's own row. Every row definition added in this method is
            // matched by a rowPos step, so row indexes always point at rows that exist.
            parentGrid.RowDefinitions.Add(CreateNewRow());
            if (!string.IsNullOrWhiteSpace(parameterViewModel.TopInfoText))
            {
                TextBlock infoTbk = CreateInfoTextBlock(parameterViewModel, rowPos, true);
                this.AddControlToGrid(parentGrid, infoTbk);
                parentGrid.RowDefinitions.Add(CreateNewRow());
                rowPos++;
            }
            // ExecuteIfSuccess, even if it already has a picker, and any ScriptBlock or
            // ScriptBlock[] parameter without one, get the EditorPS picker with option PowerShell.
            // Because this is written into the view model, the picker checks below see a non-empty
            // ValuePicker and add a picker button.
            if (parameterViewModel.Parameter.Name == "ExecuteIfSuccess" ||
                ((typeof(ScriptBlock).IsAssignableFrom(parameterViewModel.Parameter.ParameterType) ||
                 typeof(ScriptBlock[]).IsAssignableFrom(parameterViewModel.Parameter.ParameterType)) &&
                string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker)))
            {
                parameterViewModel.ValuePicker = "EditorPS";
                parameterViewModel.ValuePickerOption = "PowerShell";
            }
            if (typeof(SwitchParameter).IsAssignableFrom(parameterViewModel.Parameter.ParameterType))
            {
                // A switch gets only its check box: no label, no picker and no value chain.
                this.AddControlToGrid(parentGrid, CreateCheckBox(parameterViewModel, rowPos));
            }
            else
            {
                // The label goes into column 0 first, then the chain below picks the value
                // control. Most tests are substring checks on ValuePicker and the first match
                // wins. Apart from the custom button, a bool parameter gets its check box before
                // any picker name is checked.
                this.CreateAndAddLabel(parentGrid, parameterViewModel, rowPos);
                UIElement mainControl = null;
                // provide button
                if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("CustomButtonCtrl"))
                {
                    // The button caption is ValuePickerOption.
                    mainControl = CreateManageAzureAUButtonControl(parameterViewModel, rowPos, parameterViewModel.ValuePickerOption);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else

                if (parameterViewModel.Parameter.ParameterType == typeof(bool))
                {
                    mainControl = CreateCheckBoxControl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }

                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("WorkItemNotificationCtrl"))
                {
                    mainControl = CreateWorkItemNotificationCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }

                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("LicensePriceCtrl"))
                {
                    mainControl = CreateLicensePriceCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }

                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("LicenseQuotaCtrl"))
                {
                    mainControl = CreateLicenseQuotaCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("AdminConsentControl"))
                {
                    mainControl = CreateAdminConsentControlCtrl(parameterViewModel, rowPos, needRefreshAdminConsentControl);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("ManagedDomainsControl"))
                {
                    mainControl = CreateManagedDomainsControl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("PasswordPolicyCtrl"))
                {
                    mainControl = CreatePasswordPolicyCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (parameterViewModel.Parameter.Name == "FormOptimizationParametersXml")
                {
                    // The parameter named FormOptimizationParametersXml gets the
                    // configured/not-configured cell and a picker button, whatever its ValuePicker
                    // says, unless one of the picker names tested above matched first.
                    mainControl = CreateXmlConfiguredControl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                    this.CreateAndAddValuePicker(parentGrid, parameterViewModel, rowPos);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("CheckTreeCtrl"))
                {
                    // The flags are further substrings of the same ValuePicker.
                    // "CheckTreeCtrlOnlyRoots" also contains "CheckTreeCtrl", so it selects this
                    // branch and sets displayOnlyRoots. For example,
                    // "CheckTreeCtrlOnlyRoots,SingleSelect" gives roots only and single selection.
                    mainControl = CreateCheckTreeCtrl(parameterViewModel, rowPos, parameterViewModel.ValuePicker.Contains("CheckTreeCtrlOnlyRoots"),
                        parameterViewModel.ValuePicker.Contains("DoNotEnforce"), parameterViewModel.ValuePicker.Contains("AttrPolicyConfiguration"),
                        parameterViewModel.ValuePicker.Contains("SingleSelect"), parameterViewModel.ValuePicker.Contains("IgnoreOptions"));
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("LicenseOptionCtrl"))
                {
                    // Reads the same five flag substrings as the check-tree branch. A ValuePicker
                    // that contains both control names goes to the check-tree branch above.
                    mainControl = CreateLicenseOptionCtrl(parameterViewModel, rowPos, parameterViewModel.ValuePicker.Contains("CheckTreeCtrlOnlyRoots"),
                        parameterViewModel.ValuePicker.Contains("DoNotEnforce"), parameterViewModel.ValuePicker.Contains("AttrPolicyConfiguration"),
                        parameterViewModel.ValuePicker.Contains("SingleSelect"), parameterViewModel.ValuePicker.Contains("IgnoreOptions"));
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("LicenseFilterCtrl"))
                {
                    mainControl = CreateLicenseFilterCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("LicenseFilterSimpleCtrl"))
                {
                    mainControl = CreateLicenseFilterSimpleCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("VAUFilterCtrl"))
                {
                    mainControl = CreateVAUFilterCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("LicenseActionCtrl"))
                {
                    mainControl = CreateLicenseActionCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("CrossServiceSearchCtrl"))
                {
                    mainControl = CreateForestMappingCtrl(parameterViewModel, rowPos);
                    this.AddControlToGrid(parentGrid, mainControl);
                }
                else
                {
                    #region provide values
                    // Fallback chain that picks a general control from the data available. It
                    // tries, in order, ExtendedPossibleValues, PossibleValues, a ValidateSet, an
                    // enum, one named parameter, credentials, filter pickers, then group and
                    // object pickers. If none apply, it ends with CreateTextBoxControl.
                    if (parameterViewModel.ExtendedPossibleValues != null && parameterViewModel.ExtendedPossibleValues.Count > 0)
                    {
                        var parameterPvs = new List<PV>();
                        // Every list starts with an empty entry, so the user can leave the value
                        // unset. The extended values follow in their given order.
                        parameterPvs.Add(new PV() { Name = string.Empty, Value = string.Empty});
                        for (int i = 0; i < parameterViewModel.ExtendedPossibleValues.Count; i++)
                        {
                            parameterPvs.Add(new PV() { Name = parameterViewModel.ExtendedPossibleValues[i].Name, Value = parameterViewModel.ExtendedPossibleValues[i].Value });
                        }

                        // A SelectAnyPV parameter may hold a value outside the list. If InitValue
                        // is not among the extended values (ordinal match), one extra entry is
                        // added so the combo box can show it. When InitValue is one of the known
                        // XML shapes, the entry's name is read from that XML.
                        if (parameterViewModel.SelectAnyPV && !string.IsNullOrWhiteSpace(parameterViewModel.InitValue) && parameterViewModel.ExtendedPossibleValues.Find(p => string.CompareOrdinal(p.Value, parameterViewModel.InitValue) == 0) == null)
                        {
                            // GroupObjectHolder XML that ends with "/>": the DisplayName attribute
                            // becomes the name and the whole XML the value. For example,
                            // <GroupObjectHolder DisplayName="Sales" … /> is shown as Sales.
                            if (parameterViewModel.InitValue != null && parameterViewModel.InitValue.IndexOf("<GroupObjectHolder", StringComparison.Ordinal) != -1 && parameterViewModel.InitValue.EndsWith("/>"))
                            {
                                try
                                {
                                    using (XmlReader reader = XmlReader.Create(new StringReader(parameterViewModel.InitValue)))
                                    {
                                        reader.ReadToFollowing("GroupObjectHolder");
                                        reader.MoveToAttribute("DisplayName");
                                        string displayName = reader.ReadContentAsString();
                                        parameterPvs.Add(new PV() { Name = displayName, Value = parameterViewModel.InitValue });
                                    }
                                }
                                catch (Exception err)
                                {
                                    // A parse failure is passed to PM.GetLog().Trace and adds no
                                    // entry. The creator chosen below still brings InitValue in,
                                    // either as a raw list entry or directly as Value.
                                    PM.GetLog().Trace(err, "[AlternativeValue failed]");
                                }
                            }
                            else

                            if (parameterViewModel.InitValue != null && (parameterViewModel.InitValue.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || parameterViewModel.InitValue.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1))
                            {
                                try
                                {
                                    // ConfitionObjectHolder XML: the text is trimmed and its line
                                    // breaks removed before parsing, and the content of the first
                                    // PsSetValue element becomes the display name.
                                    using (XmlReader reader = XmlReader.Create(new StringReader(parameterViewModel.InitValue.Trim().Replace("\r", "").Replace("\n", ""))))
                                    {
                                        reader.ReadToFollowing("PsSetValue");
                                        reader.MoveToElement();
                                        string displayName = reader.ReadElementContentAsString();
                                        parameterPvs.Add(new PV() { Name = string.Format("{0}", displayName), Value = parameterViewModel.InitValue });
                                    }
                                }
                                catch (Exception err)
                                {
                                    PM.GetLog().Trace(err, "[AlternativeValue failed]");
                                }
                            }
                            else

                            if (parameterViewModel.InitValue != null && (parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                            {
                                try
                                {
                                    // GenerationExpresionRule XML: the content of the first
                                    // DisplayName element becomes the display name, and the full
                                    // XML stays the value.
                                    using (XmlReader reader = XmlReader.Create(new StringReader(parameterViewModel.InitValue.Trim().Replace("\r", "").Replace("\n", ""))))
                                    {
                                        reader.ReadToFollowing("DisplayName");
                                        reader.MoveToElement();
                                        string displayName = reader.ReadElementContentAsString();
                                        parameterPvs.Add(new PV() { Name = string.Format("{0}", displayName), Value = parameterViewModel.InitValue });
                                    }

                                }
                                catch (Exception err)
                                {
                                    PM.GetLog().Trace(err, "[AlternativeValue failed]");
                                }
                            }
                            else
                            {
                                // Any other value is added with itself as its name.
                                // MappedOptionsCtrl pickers are the exception: their combo box
                                // adds a missing value itself, with a mapped display name.
                                if (string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) || !parameterViewModel.ValuePicker.Contains("MappedOptionsCtrl"))
                                {
                                    parameterPvs.Add(new PV() { Name = parameterViewModel.InitValue, Value = parameterViewModel.InitValue });
                                }
                            }
                        }

                        if (parameterViewModel.Parameter.ParameterType == typeof(PSCredential))
                        {
                            // Credential parameters with a list get the credential combo box,
                            // which is editable exactly when SelectAnyPV is set.
                            mainControl = CreateCredentialPVComboBoxControl(parameterViewModel, rowPos, parameterPvs, parameterViewModel.SelectAnyPV , false);
                        }
                        else
                        if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("MappedOptionsCtrl"))
                        {
                            // Builds the value-to-name map. If ValuePickerOption contains '~' and
                            // does not start with '#', it is the map itself; otherwise
                            // GetTypePropertiesParameter supplies the text. Each comma entry
                            // "value~name" with two non-blank pieces becomes a PV with trimmed
                            // Name and Value, so "1~One, 2 ~Two,bad" maps 1 to One and 2 to Two
                            // and drops "bad". If the map text is blank, no value control is
                            // created.
                            var pvMapValues = new List<PV>();

                            string pickerOpts = parameterViewModel.ValuePickerOption;
                            if (parameterViewModel.ValuePickerOption.Contains("~") && !parameterViewModel.ValuePickerOption.StartsWith("#"))
                            {
                                pickerOpts = parameterViewModel.ValuePickerOption;
                            }
                            else
                            {
                                pickerOpts = ParameterExtViewModel.GetTypePropertiesParameter(parameterViewModel.ValuePickerOption);
                            }

                            if(!string.IsNullOrWhiteSpace(pickerOpts))
                            {
                                var pairProprties = pickerOpts.Split(',');
                                foreach (var property in pairProprties)
                                {
                                    var nameVal = property.Split('~');
                                    if (nameVal.Count() == 2 && !string.IsNullOrWhiteSpace(nameVal[0]) && !string.IsNullOrWhiteSpace(nameVal[1]))
                                    {                                        
                                        pvMapValues.Add(new PV() { Name = nameVal[1].Trim() , Value = nameVal[0].Trim() });
                                    }                                   
                                }

                                mainControl = CreatePVMapComboBoxControl(parameterViewModel, rowPos, parameterPvs, pvMapValues);
                            }
                            
                        }
                        else
                        {
                            // This match ignores case, so an InitValue that differs from a listed
                            // value only in letter case is not appended. Otherwise it is added
                            // with itself as its name, which also covers an XML value whose name
                            // could not be read.
                            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue) && parameterPvs.Find(z=>string.Compare(z.Value, parameterViewModel.InitValue, StringComparison.OrdinalIgnoreCase) ==0) == null )
                            {
                                parameterPvs.Add(new PV() { Name = parameterViewModel.InitValue, Value = parameterViewModel.InitValue });
                            }
                            // The combo box is editable only for SelectAnyPV, and never when
                            // InitValue is a GenerationExpresionRule XML, so such a value cannot
                            // be typed over.
                            bool multilineSettingObejct = parameterViewModel.InitValue != null && (parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1
                                || parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1
                                );
                            mainControl = CreatePVComboBoxControl(parameterViewModel, rowPos, parameterPvs, parameterViewModel.SelectAnyPV && !multilineSettingObejct);
                        }
                    }
                    else

                    // provide integrated usefull values
                    if (parameterViewModel.PossibleValues != null && parameterViewModel.PossibleValues.Count > 0)
                    {
                        // Plain PossibleValues strings follow the same pattern: an empty entry
                        // first, then each string as both Name and Value. The ArrayList is copied
                        // into a List<PV> below, because the combo creators only preselect from a
                        // List<PV>.
                        ArrayList parameterPVs = new ArrayList{new PV() { Name = string.Empty, Value = string.Empty }};
                        for (int i = 0; i < parameterViewModel.PossibleValues.Count; i++)
                        {
                            parameterPVs.Add(new PV() { Name = parameterViewModel.PossibleValues[i], Value = parameterViewModel.PossibleValues[i] });
                        }

                        // Same handling as above for values outside the list, but without the
                        // GroupObjectHolder case. A parse failure again adds nothing here, and
                        // later code brings the raw value in.
                        if (parameterViewModel.SelectAnyPV && !string.IsNullOrWhiteSpace(parameterViewModel.InitValue) && parameterViewModel.PossibleValues.Find(p => string.CompareOrdinal(p, parameterViewModel.InitValue) == 0) == null)
                        {
                            if (parameterViewModel.InitValue != null && (parameterViewModel.InitValue.IndexOf("<ConfitionObjectHolder ", StringComparison.Ordinal) != -1 || parameterViewModel.InitValue.IndexOf("<ConfitionObjectHolder/>", StringComparison.Ordinal) != -1))
                            {
                                try
                                {
                                    using (XmlReader reader = XmlReader.Create(new StringReader(parameterViewModel.InitValue.Trim().Replace("\r", "").Replace("\n", ""))))
                                    {
                                        reader.ReadToFollowing("PsSetValue");
                                        reader.MoveToElement();
                                        string displayName = reader.ReadElementContentAsString();
                                        parameterPVs.Add(new PV() { Name = displayName, Value = parameterViewModel.InitValue});
                                    }
                                }
                                catch (Exception err)
                                {
                                    PM.GetLog().Trace(err, "[AlternativeValue failed]");
                                }
                            }
                            else

                            if (parameterViewModel.InitValue != null && (parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1 || parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1))
                            {
                                try
                                {
                                    using (XmlReader reader = XmlReader.Create(new StringReader(parameterViewModel.InitValue.Trim().Replace("\r", "").Replace("\n", ""))))
                                    {
                                        reader.ReadToFollowing("DisplayName");
                                        reader.MoveToElement();
                                        string displayName = reader.ReadElementContentAsString();
                                        parameterPVs.Add(new PV() { Name = string.Format("{0}", displayName), Value = parameterViewModel.InitValue});
                                    }
                                }
                                catch (Exception err)
                                {
                                    PM.GetLog().Trace(err, "[AlternativeValue failed]");
                                }
                            }
                            else
                                parameterPVs.Add(new PV() { Name = parameterViewModel.InitValue, Value = parameterViewModel.InitValue });
                        }

                        if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains(" FilterPicker_"))
                        {
                            // This filter picker shows the value in the picker-backed text field
                            // instead of in a list.
                            mainControl = CreateCredentialTextBoxControl(parameterViewModel, rowPos);
                        }
                        else
                        {
                            // Keeps only PV items. Every item added above is a PV, so in practice
                            // this is a plain copy into a typed list.
                            List<PV> parameterPVsCast = new List<PV>();
                            foreach (object pv in parameterPVs)
                            {
                                if (pv is PV)
                                {
                                    parameterPVsCast.Add((PV)pv);
                                }
                            }

                            
                            if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("MappedOptionsCtrl"))
                            {
                                // Mapped options are parsed the same way as in the extended-values
                                // branch, and a blank map again creates no control.
                                var pvMapValues = new List<PV>();

                                string pickerOpts = parameterViewModel.ValuePickerOption;

                                if (parameterViewModel.ValuePickerOption.Contains("~") && !parameterViewModel.ValuePickerOption.StartsWith("#"))
                                {
                                    pickerOpts = parameterViewModel.ValuePickerOption;
                                }
                                else
                                {
                                    pickerOpts = ParameterExtViewModel.GetTypePropertiesParameter(parameterViewModel.ValuePickerOption);
                                }

                                if (!string.IsNullOrWhiteSpace(pickerOpts))
                                {
                                    var pairProprties = pickerOpts.Split(',');
                                    foreach (var property in pairProprties)
                                    {
                                        var nameVal = property.Split('~');
                                        if (nameVal.Count() == 2 && !string.IsNullOrWhiteSpace(nameVal[0]) && !string.IsNullOrWhiteSpace(nameVal[1]))
                                        {
                                            pvMapValues.Add(new PV() { Name = nameVal[1].Trim(), Value = nameVal[0].Trim() });
                                        }
                                    }


                                    mainControl = CreatePVMapComboBoxControl(parameterViewModel, rowPos, parameterPVsCast, pvMapValues);
                                }

                            }
                            else
                            {
                                // Besides GenerationExpresionRule, a GroupObjectHolder document
                                // that starts with a UTF-16 XML declaration also keeps the combo
                                // box from being editable.
                                bool multilineSettingObejct = parameterViewModel.InitValue != null && (parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule ", StringComparison.Ordinal) != -1
                                || parameterViewModel.InitValue.IndexOf("<GenerationExpresionRule/>", StringComparison.Ordinal) != -1
                                || parameterViewModel.InitValue.IndexOf("<?xml version=\"1.0\" encoding=\"utf-16\"?><GroupObjectHolder", StringComparison.Ordinal) != -1
                                );
                                // The match ignores case before appending the raw InitValue, just
                                // as in the extended-values branch.
                                if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue) && parameterPVsCast.Find(z=>string.Compare(z.Value, parameterViewModel.InitValue, StringComparison.OrdinalIgnoreCase) == 0) == null)
                                {
                                    parameterPVsCast.Add(new PV() { Name = parameterViewModel.InitValue, Value = parameterViewModel.InitValue });
                                }
                                mainControl = CreatePVComboBoxControl(parameterViewModel, rowPos, parameterPVsCast, parameterViewModel.SelectAnyPV && !multilineSettingObejct );
                            }
                        }
                    }
                    else

                    // provide fixed values and handling Enums and bool values
                    if (parameterViewModel.Parameter.ValidSet != null && parameterViewModel.Parameter.ValidSet.ValidValues != null && parameterViewModel.Parameter.ValidSet.ValidValues.Count > 0)
                    {
                        // A ValidateSet becomes a fixed combo box of its strings after an empty
                        // entry. An InitValue that ArrayList.IndexOf does not find (it uses
                        // case-sensitive Equals) is appended, so it can still be shown and
                        // preselected.
                        ArrayList parameterValues = new ArrayList();
                        parameterValues.Add(string.Empty);
                        for (int i = 0; i < parameterViewModel.Parameter.ValidSet.ValidValues.Count; i++)
                        {
                            parameterValues.Add(parameterViewModel.Parameter.ValidSet.ValidValues[i]);
                        }

                        //handling not only list values, but also editable values (script)
                        if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("FilterPicker_"))
                        {
                            mainControl = CreateCredentialTextBoxControl(parameterViewModel, rowPos);
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue) && parameterValues.IndexOf(parameterViewModel.InitValue) == -1)
                            {
                                parameterValues.Add(parameterViewModel.InitValue);
                            }

                            mainControl = CreateComboBoxControl(parameterViewModel, rowPos, parameterValues);
                        }
                    }
                    else if (parameterViewModel.Parameter.ParameterType.IsEnum)
                    {
                        // Enums without [Flags] become a fixed combo box of their members.
                        // ArrayList.IndexOf uses Equals, and a string never equals a boxed enum
                        // member, so a non-blank InitValue is always appended as a string.
                        // CreateComboBoxControl still preselects the enum member, because it
                        // compares ToString() results and reaches the member before the appended
                        // string.
                        if (parameterViewModel.Parameter.ParameterType.GetCustomAttributes(typeof(FlagsAttribute), true).Length == 0)
                        {
                            ArrayList parameterValues = new ArrayList();
                            parameterValues.Add(string.Empty);
                            parameterValues.AddRange(Enum.GetValues(parameterViewModel.Parameter.ParameterType));

                            if (!string.IsNullOrWhiteSpace(parameterViewModel.InitValue) && parameterValues.IndexOf(parameterViewModel.InitValue) == -1)
                            {
                                parameterValues.Add(parameterViewModel.InitValue);
                            }
                            mainControl = CreateComboBoxControl(parameterViewModel, rowPos, parameterValues);
                        }
                        else
                        {

                            // [Flags] enums use the multi-select control, listing all members with
                            // no empty entry.
                            IEnumerable enumList = Enum.GetValues(parameterViewModel.Parameter.ParameterType);
                            mainControl = CreateMultiSelectComboControl(parameterViewModel, rowPos, enumList);
                        }

                    }
                    else if (typeof(bool).IsAssignableFrom(parameterViewModel.Parameter.ParameterType))
                    {
                        mainControl = CreateComboBoxControl(parameterViewModel, rowPos, new string[] { string.Empty, "$True", "$False" });
                    }
                    else if (string.Compare(parameterViewModel.Parameter.Name, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0 )
                    {
                        // The parameter whose name is compared here gets the picker-backed text
                        // field, and needPicker below gives it a picker button whatever its
                        // ValuePicker is.
                        mainControl = CreateCredentialTextBoxControl(parameterViewModel, rowPos);
                    }
                    else if (parameterViewModel.Parameter.ParameterType == typeof(PSCredential))
                    {
                        // A credential parameter keeps SpecifyCredentialsEx or
                        // O365SpecifyCredentials; any other ValuePicker, including none, becomes
                        // SpecifyCredentials. needPicker therefore always finds a non-empty picker
                        // for it.
                        if (parameterViewModel.ValuePicker != "SpecifyCredentialsEx" && parameterViewModel.ValuePicker != "O365SpecifyCredentials")
                        {
                            parameterViewModel.ValuePicker = "SpecifyCredentials";
                        }

                        mainControl = CreateCredentialTextBoxControl(parameterViewModel, rowPos);
                    }
                    else if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("FilterPicker_"))
                    {
                        mainControl = CreateCredentialTextBoxControl(parameterViewModel, rowPos);
                    }
                    else
                    {
                        // Four group-id parameter names combined with either of the two
                        // group-listing picker names get the clearable picker field. The same
                        // combination is repeated in needPicker below, so the two conditions must
                        // change together.
                        if ((string.Compare(parameterViewModel.Parameter.Name, "FormGroupId", StringComparison.OrdinalIgnoreCase) == 0
                           || string.Compare(parameterViewModel.Parameter.Name, "GroupsId", StringComparison.OrdinalIgnoreCase) == 0
                           || string.Compare(parameterViewModel.Parameter.Name, "FormIncludeGroupId", StringComparison.OrdinalIgnoreCase) == 0
                           || string.Compare(parameterViewModel.Parameter.Name, "FormExcludeGroupId", StringComparison.OrdinalIgnoreCase) == 0)
                           && (string.Compare(parameterViewModel.ValuePicker, "Office365Ext.DGGetMsolGroups", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(parameterViewModel.ValuePicker, "Office365Ext.DGGetMSGraphGroups", StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            mainControl = CreateGroupPickerTextBoxControl(parameterViewModel, rowPos);
                        }                       
                        else
                        if(parameterViewModel.ValuePicker == "Office365Ext.SelectAzureObject"
                            || parameterViewModel.ValuePicker == "SelectRuleRawList"
                            || parameterViewModel.ValuePicker == "SelectMsGraphReport")
                        {
                            // These three ValuePicker names are matched exactly and
                            // case-sensitively, and also get the clearable field.
                            mainControl = CreateGroupPickerTextBoxControl(parameterViewModel, rowPos);
                        }
                        else
                        {
                            // Anything left over becomes a text box: single- or multi-line, or the
                            // AUInheritance control.
                            mainControl = CreateTextBoxControl(parameterViewModel, rowPos);
                        }
                    }

                    // mainControl can be null here only when a mapped-options map was blank, and
                    // then the value column stays empty.
                    if (mainControl != null)
                    {
                        this.AddControlToGrid(parentGrid, mainControl);
                    }

                    // needPicker is true for the named parameter compared first, any filter
                    // picker, the group-id names with the group pickers, the three exact picker
                    // names, and any GenerationRuleExpressionBuilder picker. It is also true for
                    // any non-empty ValuePicker whose control is a TextBox, a MultiLineAUCtrl or a
                    // SelectAnyPV combo box, or whose parameter is a PSCredential (whose cell is a
                    // Grid, not a TextBox). && binds tighter than ||, so the name test and the
                    // picker test form one pair.
                    bool needPicker = string.Compare(parameterViewModel.Parameter.Name, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0 ||
                                      (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("FilterPicker_")) ||
                                      (string.Compare(parameterViewModel.Parameter.Name, "FormGroupId", StringComparison.OrdinalIgnoreCase) == 0
                                       || string.Compare(parameterViewModel.Parameter.Name, "GroupsId", StringComparison.OrdinalIgnoreCase) == 0
                                       || string.Compare(parameterViewModel.Parameter.Name, "FormIncludeGroupId", StringComparison.OrdinalIgnoreCase) == 0
                                       || string.Compare(parameterViewModel.Parameter.Name, "FormExcludeGroupId", StringComparison.OrdinalIgnoreCase) == 0)
                                      &&
                                      (string.Compare(parameterViewModel.ValuePicker, "Office365Ext.DGGetMsolGroups", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(parameterViewModel.ValuePicker, "Office365Ext.DGGetMSGraphGroups", StringComparison.OrdinalIgnoreCase) == 0)
                                     || (parameterViewModel.ValuePicker == "Office365Ext.SelectAzureObject" 
                                         || parameterViewModel.ValuePicker == "SelectRuleRawList"
                                         || parameterViewModel.ValuePicker == "SelectMsGraphReport"
                                         || ( !string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.Contains("GenerationRuleExpressionBuilder"))
                                       || (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && ((mainControl is TextBox) || (mainControl is MultiLineAUCtrl ) || (mainControl is ComboBox && parameterViewModel.SelectAnyPV) || parameterViewModel.Parameter.ParameterType == typeof(PSCredential))));
                    if (needPicker)
                    {
                        bool addEditButton = false;
                        // File-browser pickers whose options mention CSV in any letter case get
                        // the picker and an edit button together in one panel.
                        if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePicker) && parameterViewModel.ValuePicker.StartsWith("FileBrowser", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption) && parameterViewModel.ValuePickerOption.IndexOf("CSV", StringComparison.OrdinalIgnoreCase) != -1)
                            addEditButton = true;

                        // The picker shares its row with the value control, so it uses rowPos
                        // before any bottom note advances it.
                        CreateAndAddValuePicker(parentGrid, parameterViewModel, rowPos, addEditButton);
                    }
                }
                #endregion
            }
            if (!string.IsNullOrWhiteSpace(parameterViewModel.BottomInfoText))
            {
                // rowPos is advanced first, so the bottom note gets its own new row after the
                // control instead of overlapping it.
                rowPos++;
                parentGrid.RowDefinitions.Add(CreateNewRow());
                TextBlock infoTbk = CreateInfoTextBlock(parameterViewModel, rowPos, false);
                this.AddControlToGrid(parentGrid, infoTbk);
            }

            // Spacer row between parameters (Auto, at least 10 high). rowPos moves on by two: one
            // for the control or bottom-note row, one for this spacer.
            parentGrid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto, MinHeight = 10 });
            rowPos++;
            rowPos++;
        }
        #endregion
        #region private events



        void CheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Writes the check state into Value as text. IsChecked is a bool?, so true gives
            // "True", false gives "False" and null gives an empty string. The DataContext must be
            // a ParameterExtViewModel, or the cast throws.
            System.Windows.Controls.CheckBox checkBox = (System.Windows.Controls.CheckBox)sender;
            ParameterExtViewModel parameterViewModel = (ParameterExtViewModel)checkBox.DataContext;
            parameterViewModel.Value = checkBox.IsChecked.ToString();
        }



        /// <summary>
        /// CreateNewRow.
        /// </summary>
        /// <returns></returns>
        System.Windows.Controls.RowDefinition CreateNewRow()
        {
            // Auto height makes each row as tall as its tallest child.
            return new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto };
        }

        /// <summary>
        /// AddControlToGrid.
        /// </summary> 
        /// <param name="parentGrid"></param>
        /// <param name="uiControl"></param>
        void AddControlToGrid(Grid parentGrid, UIElement uiControl)
        {
            // Only adds the child. Its row and column come from the attached properties the
            // creators set beforehand.
            parentGrid.Children.Add(uiControl);
        }
        #endregion

        #region common binding and ui
        /// <summary>
        /// CreateAndAddLabel.
        /// </summary>
        /// <param name="parentGrid"></param>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        private void CreateAndAddLabel(Grid parentGrid, ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // The label is left out only when Label is non-blank and is either "_" or belongs to a
            // bool parameter, whose check box shows Label itself. A bool parameter with a blank
            // Label still gets a label from NameTextLabel.
            if (!string.IsNullOrWhiteSpace(parameterViewModel.Label))
            {
                if (parameterViewModel.Label == "_" || parameterViewModel.Parameter.ParameterType == typeof(bool))
                {
                    return;
                }
            }
            Label labelControl = CreateLabel(parameterViewModel, rowNumber);
            this.AddControlToGrid(parentGrid, labelControl);
        }
        private void CreateAndAddValuePicker(Grid parentGrid, ParameterExtViewModel parameterViewModel, int rowNumber, bool addEditButton = false)
        {
            // Without the edit button, the picker goes into column 2 and an alternative picker,
            // when AltValuePicker is set, into column 3. With it, the picker, the edit button and
            // any alternative picker sit side by side in one horizontal StackPanel in column 2,
            // and column 3 stays free.
            bool hasAlternativePicker = !string.IsNullOrWhiteSpace(parameterViewModel.AltValuePicker);
            if (!addEditButton)
            {
                Button pickerBtn = CreateValuePicker(parameterViewModel, rowNumber);
                this.AddControlToGrid(parentGrid, pickerBtn);
                if (hasAlternativePicker)
                {
                    Button pickerAltBtn = CreateAltValuePicker(parameterViewModel, rowNumber);
                    this.AddControlToGrid(parentGrid, pickerAltBtn);
                }
            }
            else
            {
                // add picker and edit button to same column for file
                Button pickerBtn = CreateValuePicker(parameterViewModel, rowNumber, false);
                // The panel, not the buttons inside it, carries the grid position; the buttons are
                // created with putToGrid false.
                StackPanel panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                panel.SetValue(Grid.ColumnProperty, 2);
                panel.SetValue(Grid.RowProperty, rowNumber);
                panel.HorizontalAlignment = HorizontalAlignment.Left;
                panel.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(pickerBtn);

                Button btnEdit = CreateEditButton(parameterViewModel);
                panel.Children.Add(btnEdit);

                if (hasAlternativePicker)
                {
                    Button pickerAltBtn = CreateAltValuePicker(parameterViewModel, rowNumber, false);
                    panel.Children.Add(pickerAltBtn);
                }

                this.AddControlToGrid(parentGrid, panel);
            }
        }

        private Button CreateEditButton(ParameterExtViewModel parameterViewModel)
        {
            // The edit button's caption is bound one-way to ValuePickerEditCommandName, so the
            // view model sets the text and clicks run ValuePickerEditCommand.
            Button buttonControl = new Button
            {
                DataContext = parameterViewModel,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Height = 20,
                Margin = _constMargin,
                Padding = btnPadding2,
            };
            buttonControl.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new System.Windows.Data.Binding("ValuePickerEditCommand"));
            buttonControl.SetBinding(System.Windows.Controls.Primitives.ButtonBase.ContentProperty, new System.Windows.Data.Binding("ValuePickerEditCommandName") { Mode = System.Windows.Data.BindingMode.OneWay });
            return buttonControl;
        }
        private Button CreateValuePicker(ParameterExtViewModel parameterViewModel, int rowNumber, bool putToGrid = true)
        {
            Button buttonControl = new Button { DataContext = parameterViewModel, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // putToGrid false leaves out the grid position, for buttons that are placed inside a
            // panel.
            if (putToGrid)
            {
                buttonControl.SetValue(Grid.ColumnProperty, 2);
                buttonControl.SetValue(Grid.RowProperty, rowNumber);
            }
            buttonControl.Width = 20;
            buttonControl.Height = 20;

            // A file-parameter option without "#DataType~" shows an icon glyph from a font
            // resource, with the CSV tooltip. FindResource throws if that key is missing. Any
            // other option shows "...". Both forms run ValuePickerCommand.
            if (!string.IsNullOrWhiteSpace(parameterViewModel.ValuePickerOption) && parameterViewModel.ValuePickerOption.Contains("#File~Parameter~") && !(parameterViewModel.ValuePickerOption.Contains("#DataType~")))
            {
                buttonControl.Content = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = "\uf65b",
                    FontSize = 16,
                    Foreground = System.Windows.Media.Brushes.DarkGray,
                    ToolTip = Cyverex.PolicyManagerUI.Properties.Resources.CSVPickerTooltip,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("FontAwesome400")
                };
            }
            else
                buttonControl.Content = "...";

            buttonControl.Margin = _constMargin;
            buttonControl.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new System.Windows.Data.Binding("ValuePickerCommand"));

            return buttonControl;
        }

        private Button CreateAltValuePicker(ParameterExtViewModel parameterViewModel, int rowNumber, bool putToGrid = true)
        {
            Button buttonControl = new Button { DataContext = parameterViewModel, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            if (putToGrid)
            {
                // The alternative picker sits in column 3, the last Auto column of the main and
                // expander grids.
                buttonControl.SetValue(Grid.ColumnProperty, 3);
                buttonControl.SetValue(Grid.RowProperty, rowNumber);
            }
            buttonControl.Width = 20;
            buttonControl.Height = 20;
            if (!string.IsNullOrWhiteSpace(parameterViewModel.AltValuePickerOptions) && parameterViewModel.AltValuePickerOptions.Contains("#File~Parameter~"))
            {
                // TryFindResource returns null instead of throwing when "PickerFile" is missing,
                // and the image is then empty.
                buttonControl.Content = new Image { Source = System.Windows.Application.Current.TryFindResource("PickerFile") as System.Windows.Media.ImageSource, VerticalAlignment = VerticalAlignment.Center };
            }
            else
                buttonControl.Content = "...";

            buttonControl.Margin = _constMargin;
            buttonControl.SetBinding(System.Windows.Controls.Primitives.ButtonBase.CommandProperty, new System.Windows.Data.Binding("ValueAltPickerCommand"));

            return buttonControl;
        }
        /// <summary>
        /// CreateLabel.
        /// </summary>
        /// <param name="parameterViewModel"></param>
        /// <param name="rowNumber"></param>
        /// <returns></returns>
        private Label CreateLabel(ParameterExtViewModel parameterViewModel, int rowNumber)
        {
            // The label text comes from NameTextLabel, not from Label. The automation id is "lbl"
            // plus the parameter name, for example lblUserName.
            Label labelControl = new Label
            {
                FontSize = 12
            };
            labelControl.SetBinding(System.Windows.Controls.ContentControl.ContentProperty, new System.Windows.Data.Binding("NameTextLabel"));
            labelControl.DataContext = parameterViewModel;
            labelControl.HorizontalAlignment = HorizontalAlignment.Left;
            labelControl.VerticalAlignment = VerticalAlignment.Center;
            labelControl.SetValue(Grid.ColumnProperty, 0);
            labelControl.SetValue(Grid.RowProperty, rowNumber);
            labelControl.Margin = _constMargin;
            labelControl.SetBinding(System.Windows.FrameworkElement.ToolTipProperty,
                new System.Windows.Data.Binding("ToolTip"));
            labelControl.SetValue(AutomationProperties.AutomationIdProperty, string.Format(System.Globalization.CultureInfo.CurrentCulture, "lbl{0}", parameterViewModel.Name));

            return labelControl;
        }
        #endregion  

        #region helpers
        public static ValidateSetAttribute FindValidateSetAttribute(IEnumerable<System.Attribute> attributes)
        {
            // Returns the first attribute that is a ValidateSetAttribute or a subclass of it, or
            // null when there is none. A null sequence throws as soon as the loop starts.
            foreach (System.Attribute attribute in attributes)
            {
                if (typeof(ValidateSetAttribute).IsAssignableFrom(attribute.GetType()))
                {
                    return (ValidateSetAttribute)attribute;
                }
            }
            return null;
        }

        #endregion
        /// <summary>
        /// Thickness values are left, top, right, bottom. Bool check boxes are indented 6, custom
        /// buttons get 5 on the left and 6 on the other sides, and most value controls get 2 on
        /// every side.
        /// </summary>
        private static readonly System.Windows.Thickness _checkBoxControlMargin = new System.Windows.Thickness(6, 2, 2, 2);
        private static readonly System.Windows.Thickness _constBtnMargin = new System.Windows.Thickness(5, 6, 6, 6);
        private static readonly System.Windows.Thickness _constMargin = new System.Windows.Thickness(2, 2, 2, 2);
        /// <summary>
        /// The margin of a parameter's control, for the controls that other classes place in the grid; a list of
        /// rows places its label and button with the same margin, and with none where it has no rows.
        /// </summary>
        public static System.Windows.Thickness GeneralMargin => _constMargin;
        /// <summary>
        /// Returns the same value as GeneralMargin.
        /// </summary>
        public static System.Windows.Thickness ObjectsWithExpressionMargin => _constMargin;
        /// <summary>
        /// Creates a new zero Thickness on each read.
        /// </summary>
        public static System.Windows.Thickness GeneralMarginZero => new System.Windows.Thickness(0);
        /// <summary>
        /// Switch check boxes are indented 8. Row 0 gets 7 above and later rows get 5, with 5 below
        /// in both cases.
        /// </summary>
        private static readonly System.Windows.Thickness _checkBoxBoldMargin = new System.Windows.Thickness(8, 7, 0, 5);
        private static readonly System.Windows.Thickness _checkBoxMargin = new System.Windows.Thickness(8, 5, 0, 5);
        private static readonly System.Windows.Thickness _topInfoMargin = new System.Windows.Thickness(2, 10, 0, 0);

        private static readonly System.Windows.Thickness _topInfoBoolMargin = new System.Windows.Thickness(25, 0, 0, 0);
        private static readonly System.Windows.Thickness _bottomInfoMargin = new System.Windows.Thickness(2, 0, 0, 10);
        /// <summary>
        /// Expander content is indented 10 with 4 below, and each expander gets 5 above it.
        /// </summary>
        private static readonly System.Windows.Thickness _expanderGrid = new System.Windows.Thickness(10, 0, 0, 4);
        private static readonly System.Windows.Thickness _expanderMargin = new System.Windows.Thickness(0, 5, 0, 0);
        /// <summary>
        /// Height of single-line text boxes and combo boxes. Multi-line boxes start from it and are
        /// then resized in MultiLineTextBox_Loaded.
        /// </summary>
        private static double TextBoxComboboxControlHeight = 24;
        static System.Windows.Thickness zeroThickness = new System.Windows.Thickness(0d);
        /// <summary>
        /// Opaque light gray (225 for red, green and blue) behind "&lt;&lt;&lt;" section headers.
        /// One brush instance is shared by all of them.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush GrayLightBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, (byte)225, (byte)225, (byte)225));
        /// <summary>
        /// Section headers get 10 above and 5 below, with 5 units of padding on every side.
        /// </summary>
        private static readonly System.Windows.Thickness _topSectionInfoMargin =  new System.Windows.Thickness(0, 10, 0, 5);
        private static readonly System.Windows.Thickness _topSectionInfoPadding = new System.Windows.Thickness(5, 5, 5, 5);
        private static readonly System.Windows.Thickness _underlineMargin = new System.Windows.Thickness(0, 5, 0, 5);

        /// <summary>
        /// Plain wrapper around _currentParameterSetViewModel with no change notification, so a
        /// binding to this property does not see later assignments.
        /// </summary>
        public ParameterSetExtViewModel CurrentParameterSetViewModel
        {
            get { return _currentParameterSetViewModel; }
            set { _currentParameterSetViewModel = value; }
        }
        /// <summary>
        /// Horizontal padding of 4 for the edit button, which keeps its text caption off the edges.
        /// </summary>
        private static System.Windows.Thickness btnPadding2 = new System.Windows.Thickness(4, 0, 4, 0);



    }
}
