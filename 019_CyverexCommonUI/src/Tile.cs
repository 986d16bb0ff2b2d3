/*
 * Implements a templated WPF content control that frames arbitrary content as a titled tile with
 * header, subtitle, icon, health status, a task list and styling values, all held as dependency
 * properties. Every property change flows from a static metadata callback into a protected virtual
 * On...Changed method, which raises the matching typed CLR event, so subclasses can override the
 * hook and other code can subscribe. Four routed commands are bound once for the whole class in
 * the static constructor. Their can-execute handlers consult a companion UserActionState property.
 * Their execute handlers flip a boolean property or hide the tile. OnApplyTemplate moves a
 * context-menu handler onto the template's PART_Title button each time a template is applied.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cyverex.License;

namespace Cyverex.CommonUI
{
    /// <summary>
    /// The attributes make Title the property a designer selects first and keep the control itself
    /// out of localization. They also declare that a template is expected to supply a Button named
    /// PART_Title, which OnApplyTemplate looks up by that name.
    /// </summary>
    [DefaultProperty("Title")]
    [Description("Provides a common control for displaying content in a tile format.")]
    [Localizability(LocalizationCategory.None)]
    [TemplatePart(Name = "PART_Title", Type = typeof(Button))]
    public class Tile : ContentControl, IHealthStatusProvider
    {
        /// <summary>
        /// Button found as PART_Title in the current template. It is null until OnApplyTemplate
        /// first runs, and each later call replaces it after detaching the context-menu handler
        /// from the previous button.
        /// </summary>
        private Button title;

        /// <summary>
        /// Routed commands are static, so one instance of each is shared by every Tile. The static
        /// constructor pairs each with a class binding, so any Tile the command is routed to
        /// answers it without per-instance CommandBindings. Close hides the tile, and the three
        /// toggles flip IsCustomizable, IsExpanded and IsHelpShown.
        /// </summary>
        public static readonly RoutedCommand CloseCommand = new RoutedCommand("Close", typeof(Tile));
        public static readonly RoutedCommand ToggleIsCustomizableCommand = new RoutedCommand("ToggleIsCustomizable", typeof(Tile));
        public static readonly RoutedCommand ToggleIsExpandedCommand = new RoutedCommand("ToggleIsExpanded", typeof(Tile));
        /// <summary>
        /// The help toggle is gated by IsHelpShownToggleStateProperty, whose default is Hidden
        /// rather than Enabled. CanToggleUserAction refuses only Disabled, so this command still
        /// reports itself executable on a new tile.
        /// </summary>
        public static readonly RoutedCommand ToggleIsHelpShownCommand = new RoutedCommand("ToggleIsHelpShown", typeof(Tile));

        /// <summary>
        /// Every registration below passes a static callback that WPF invokes only when the
        /// effective value actually changes. The callback forwards to the matching virtual
        /// On...Changed method, which raises the typed event, so assigning Header its current value
        /// raises nothing.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(string), typeof(Tile), new PropertyMetadata(null, HeaderProperty_PropertyChanged));
        /// <summary>
        /// Starts at HealthStatus.NoStatus until a caller assigns a status.
        /// </summary>
        public static readonly DependencyProperty HealthStatusProperty = DependencyProperty.Register(nameof(HealthStatus), typeof(HealthStatus), typeof(Tile), new PropertyMetadata(HealthStatus.NoStatus, HealthStatusProperty_PropertyChanged));
        /// <summary>
        /// Icon and IconOverlay both default to null, so a tile has no image until one is assigned.
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(ScalableImageSource), typeof(Tile), new PropertyMetadata(null, IconProperty_PropertyChanged));
        public static readonly DependencyProperty IconOverlayProperty = DependencyProperty.Register(nameof(IconOverlay), typeof(ScalableImageSource), typeof(Tile), new PropertyMetadata(null, IconOverlayProperty_PropertyChanged));
        /// <summary>
        /// IsCustomizable starts false. The default and the CLR setter both supply BooleanBoxes
        /// values instead of a bare bool literal.
        /// </summary>
        public static readonly DependencyProperty IsCustomizableProperty = DependencyProperty.Register(nameof(IsCustomizable), typeof(bool), typeof(Tile), new PropertyMetadata(BooleanBoxes.FalseBox, IsCustomizableProperty_PropertyChanged));
        /// <summary>
        /// Each ...ToggleState property decides whether its command may run. CanToggleUserAction
        /// rejects only UserActionState.Disabled, so Enabled, the default here, allows the
        /// customize toggle.
        /// </summary>
        public static readonly DependencyProperty IsCustomizableToggleStateProperty = DependencyProperty.Register(nameof(IsCustomizableToggleState), typeof(UserActionState), typeof(Tile), new PropertyMetadata(UserActionState.Enabled, IsCustomizableToggleStateProperty_PropertyChanged));
        /// <summary>
        /// IsExpanded starts true, so a new tile is expanded and the first ToggleIsExpanded command
        /// collapses it.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(Tile), new PropertyMetadata(BooleanBoxes.TrueBox, IsExpandedProperty_PropertyChanged));
        public static readonly DependencyProperty IsExpandedToggleStateProperty = DependencyProperty.Register(nameof(IsExpandedToggleState), typeof(UserActionState), typeof(Tile), new PropertyMetadata(UserActionState.Enabled, IsExpandedToggleStateProperty_PropertyChanged));
        public static readonly DependencyProperty IsHelpShownProperty = DependencyProperty.Register(nameof(IsHelpShown), typeof(bool), typeof(Tile), new PropertyMetadata(BooleanBoxes.FalseBox, IsHelpShownProperty_PropertyChanged));
        /// <summary>
        /// Hidden is the only non-Enabled toggle-state default among the four. Because only
        /// Disabled blocks a command, Hidden alone does not stop ToggleIsHelpShownCommand or its
        /// routing.
        /// </summary>
        public static readonly DependencyProperty IsHelpShownToggleStateProperty = DependencyProperty.Register(nameof(IsHelpShownToggleState), typeof(UserActionState), typeof(Tile), new PropertyMetadata(UserActionState.Hidden, IsHelpShownToggleStateProperty_PropertyChanged));
        /// <summary>
        /// IsShown starts true. Close sets it to false, and nothing in this class sets it back, so
        /// showing a closed tile again is up to outside code.
        /// </summary>
        public static readonly DependencyProperty IsShownProperty = DependencyProperty.Register(nameof(IsShown), typeof(bool), typeof(Tile), new PropertyMetadata(BooleanBoxes.TrueBox, IsShownProperty_PropertyChanged));
        public static readonly DependencyProperty IsShownToggleStateProperty = DependencyProperty.Register(nameof(IsShownToggleState), typeof(UserActionState), typeof(Tile), new PropertyMetadata(UserActionState.Enabled, IsShownToggleStateProperty_PropertyChanged));
        /// <summary>
        /// State starts at ControlState.Ready.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(ControlState), typeof(Tile), new PropertyMetadata(ControlState.Ready, StateProperty_PropertyChanged));
        public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(Tile), new PropertyMetadata(null, SubtitleProperty_PropertyChanged));
        /// <summary>
        /// The registration is read-only, so only code holding this private key can set Tasks,
        /// which the constructor does once. The metadata default is null rather than a collection
        /// because an object in metadata would be a single instance shared by every Tile.
        /// </summary>
        private static readonly DependencyPropertyKey TasksPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Tasks), typeof(ObservableCollection<object>), typeof(Tile), new PropertyMetadata(null, TasksProperty_PropertyChanged));
        /// <summary>
        /// This is the public identifier for reading and binding Tasks. WPF rejects SetValue calls
        /// made with it because the property is read-only, so writes must use the private key.
        /// </summary>
        public static readonly DependencyProperty TasksProperty = TasksPropertyKey.DependencyProperty;
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(Tile), new PropertyMetadata(null, TitleProperty_PropertyChanged));
        /// <summary>
        /// The title brushes and font family start null. Among the title values, only the margin,
        /// font weight and font size below have non-null defaults.
        /// </summary>
        public static readonly DependencyProperty TitleBackgroundProperty = DependencyProperty.Register(nameof(TitleBackground), typeof(Brush), typeof(Tile), new PropertyMetadata(null, TitleBackgroundProperty_PropertyChanged));
        public static readonly DependencyProperty TitleForegroundProperty = DependencyProperty.Register(nameof(TitleForeground), typeof(Brush), typeof(Tile), new PropertyMetadata(null, TitleForegroundProperty_PropertyChanged));
        public static readonly DependencyProperty TitleFontFamilyProperty = DependencyProperty.Register(nameof(TitleFontFamily), typeof(FontFamily), typeof(Tile), new PropertyMetadata(null, TitleFontFamilyProperty_PropertyChanged));
        /// <summary>
        /// A zero title margin is the default on all four sides.
        /// </summary>
        public static readonly DependencyProperty TitleMarginProperty = DependencyProperty.Register(nameof(TitleMargin), typeof(Thickness), typeof(Tile), new PropertyMetadata(new Thickness(0, 0, 0, 0), TitleMarginProperty_PropertyChanged));
        /// <summary>
        /// The title font weight starts at FontWeights.Light.
        /// </summary>
        public static readonly DependencyProperty TitleFontWeightProperty = DependencyProperty.Register(nameof(TitleFontWeight), typeof(FontWeight), typeof(Tile), new PropertyMetadata(FontWeights.Light, TitleFontWeightProperty_PropertyChanged));
        /// <summary>
        /// The default is written 14.0 because WPF checks at registration that the default's type
        /// matches the property type. An int 14 for this double property would throw when the class
        /// is first initialized.
        /// </summary>
        public static readonly DependencyProperty TitleFontSizeProperty = DependencyProperty.Register(nameof(TitleFontSize), typeof(double), typeof(Tile), new PropertyMetadata(14.0, TitleFontSizeProperty_PropertyChanged));
        /// <summary>
        /// The default body margin is 8 left, 10 top, 8 right and 0 bottom, following the
        /// Thickness(left, top, right, bottom) order.
        /// </summary>
        public static readonly DependencyProperty BodyMarginProperty = DependencyProperty.Register(nameof(BodyMargin), typeof(Thickness), typeof(Tile), new PropertyMetadata(new Thickness(8, 10, 8, 0), BodyMarginProperty_PropertyChanged));
        public static readonly DependencyProperty BodyBorderBrushProperty = DependencyProperty.Register(nameof(BodyBorderBrush), typeof(Brush), typeof(Tile), new PropertyMetadata(null, BodyBorderBrushProperty_PropertyChanged));
        /// <summary>
        /// The shadow-border brush starts Transparent and is paired with a zero default thickness
        /// on the next property.
        /// </summary>
        public static readonly DependencyProperty BodyShadowBorderBrushProperty = DependencyProperty.Register(nameof(BodyShadowBorderBrush), typeof(Brush), typeof(Tile), new PropertyMetadata(Brushes.Transparent, BodyShadowBorderBrushProperty_PropertyChanged));
        public static readonly DependencyProperty BodyShadowBorderThicknessProperty = DependencyProperty.Register(nameof(BodyShadowBorderThickness), typeof(Thickness), typeof(Tile), new PropertyMetadata(new Thickness(0, 0, 0, 0), BodyShadowBorderThicknessProperty_PropertyChanged));

        /// <summary>
        /// There is one typed change event per dependency property, each carrying the old and new
        /// value. They are raised only from the protected On...Changed methods, so an override that
        /// does not call base stops its event from firing.
        /// </summary>
        public event System.EventHandler<PropertyChangedEventArgs<string>> HeaderChanged;
        public event System.EventHandler<PropertyChangedEventArgs<HealthStatus>> HealthStatusChanged;
        public event System.EventHandler<PropertyChangedEventArgs<ScalableImageSource>> IconChanged;
        public event System.EventHandler<PropertyChangedEventArgs<ScalableImageSource>> IconOverlayChanged;
        public event System.EventHandler<PropertyChangedEventArgs<bool>> IsCustomizableChanged;
        public event System.EventHandler<PropertyChangedEventArgs<UserActionState>> IsCustomizableToggleStateChanged;
        public event System.EventHandler<PropertyChangedEventArgs<bool>> IsExpandedChanged;
        public event System.EventHandler<PropertyChangedEventArgs<UserActionState>> IsExpandedToggleStateChanged;
        public event System.EventHandler<PropertyChangedEventArgs<bool>> IsHelpShownChanged;
        public event System.EventHandler<PropertyChangedEventArgs<UserActionState>> IsHelpShownToggleStateChanged;
        public event System.EventHandler<PropertyChangedEventArgs<bool>> IsShownChanged;
        public event System.EventHandler<PropertyChangedEventArgs<UserActionState>> IsShownToggleStateChanged;
        public event System.EventHandler<PropertyChangedEventArgs<ControlState>> StateChanged;
        public event System.EventHandler<PropertyChangedEventArgs<string>> SubtitleChanged;
        /// <summary>
        /// This event fires when the Tasks reference is replaced, not when items are added to or
        /// removed from the collection. Those changes show up only through the
        /// ObservableCollection's own CollectionChanged.
        /// </summary>
        public event System.EventHandler<PropertyChangedEventArgs<ObservableCollection<object>>> TasksChanged;
        public event System.EventHandler<PropertyChangedEventArgs<string>> TitleChanged;
        public event System.EventHandler<PropertyChangedEventArgs<Brush>> TitleBackgroundChanged;
        public event System.EventHandler<PropertyChangedEventArgs<Brush>> TitleForegroundChanged;
        public event System.EventHandler<PropertyChangedEventArgs<FontFamily>> TitleFontFamilyChanged;
        public event System.EventHandler<PropertyChangedEventArgs<Thickness>> TitleMarginChanged;
        public event System.EventHandler<PropertyChangedEventArgs<FontWeight>> TitleFontWeightChanged;
        public event System.EventHandler<PropertyChangedEventArgs<double>> TitleFontSizeChanged;
        public event System.EventHandler<PropertyChangedEventArgs<Thickness>> BodyMarginChanged;
        public event System.EventHandler<PropertyChangedEventArgs<Brush>> BodyBorderBrushChanged;
        public event System.EventHandler<PropertyChangedEventArgs<Brush>> BodyShadowBorderBrushChanged;
        public event System.EventHandler<PropertyChangedEventArgs<Thickness>> BodyShadowBorderThicknessChanged;

        /// <summary>
        /// The CLR wrappers only read and write the dependency property store. XAML and bindings
        /// set values through the store directly, so any logic added inside these accessors would
        /// be skipped for them, and change logic belongs in the On...Changed methods instead.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the header text of this element.")]
        [Localizability(LocalizationCategory.Text, Modifiability = Modifiability.Modifiable, Readability = Readability.Readable)]
        public string Header { get => (string)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the HealthStatus for this element.")]
        [Localizability(LocalizationCategory.None)]
        public HealthStatus HealthStatus { get => (HealthStatus)GetValue(HealthStatusProperty); set => SetValue(HealthStatusProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the Microsoft.ActiveDirectory.UI.Controls.ScalableImageSource for this element's icon.")]
        [Localizability(LocalizationCategory.None)]
        public ScalableImageSource Icon { get => (ScalableImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the Microsoft.ActiveDirectory.UI.Controls.ScalableImageSource for this element's icon overlay.")]
        [Localizability(LocalizationCategory.None)]
        public ScalableImageSource IconOverlay { get => (ScalableImageSource)GetValue(IconOverlayProperty); set => SetValue(IconOverlayProperty, value); }
        /// <summary>
        /// The setter passes the value through BooleanBoxes.Box before storing it, like the other
        /// boolean setters in this class.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets a value indicating whether the user can customize the tile.")]
        [Localizability(LocalizationCategory.None)]
        public bool IsCustomizable { get => (bool)GetValue(IsCustomizableProperty); set => SetValue(IsCustomizableProperty, BooleanBoxes.Box(value)); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets how IsCustomizable is exposed to the user.")]
        [Localizability(LocalizationCategory.None)]
        public UserActionState IsCustomizableToggleState { get => (UserActionState)GetValue(IsCustomizableToggleStateProperty); set => SetValue(IsCustomizableToggleStateProperty, value); }
        /// <summary>
        /// This value is flipped by ToggleIsExpandedCommand when IsExpandedToggleState is not
        /// Disabled, and it can also be set directly or bound.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets a value indicating whether this element is expanded.")]
        [Localizability(LocalizationCategory.None)]
        public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, BooleanBoxes.Box(value)); }
        /// <summary>
        /// Setting this to Disabled makes ToggleIsExpandedCommand report false from CanExecute for
        /// this tile.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets how IsExpanded is exposed to the user.")]
        [Localizability(LocalizationCategory.None)]
        public UserActionState IsExpandedToggleState { get => (UserActionState)GetValue(IsExpandedToggleStateProperty); set => SetValue(IsExpandedToggleStateProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets a value indicating whether help is shown for the tile.")]
        [Localizability(LocalizationCategory.None)]
        public bool IsHelpShown { get => (bool)GetValue(IsHelpShownProperty); set => SetValue(IsHelpShownProperty, BooleanBoxes.Box(value)); }
        /// <summary>
        /// This property keeps its Hidden default unless changed, and it is the value
        /// OnToggleIsHelpShownCanExecuteImplementation checks.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets how IsHelpShown is exposed to the user.")]
        [Localizability(LocalizationCategory.None)]
        public UserActionState IsHelpShownToggleState { get => (UserActionState)GetValue(IsHelpShownToggleStateProperty); set => SetValue(IsHelpShownToggleStateProperty, value); }
        /// <summary>
        /// Close and the Close command set this to false, and the setter can set it again directly.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets a value indicating whether this element is shown.")]
        [Localizability(LocalizationCategory.None)]
        public bool IsShown { get => (bool)GetValue(IsShownProperty); set => SetValue(IsShownProperty, BooleanBoxes.Box(value)); }
        /// <summary>
        /// This state gates the Close command rather than a toggle. A value of Disabled makes
        /// CloseCommand report false from CanExecute.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets how IsShown is exposed to the user.")]
        [Localizability(LocalizationCategory.None)]
        public UserActionState IsShownToggleState { get => (UserActionState)GetValue(IsShownToggleStateProperty); set => SetValue(IsShownToggleStateProperty, value); }
        /// <summary>
        /// State is a plain stored value here; changing it only raises StateChanged.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the state for this element.")]
        [Localizability(LocalizationCategory.None)]
        public ControlState State { get => (ControlState)GetValue(StateProperty); set => SetValue(StateProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the sub-title of this element.")]
        [Localizability(LocalizationCategory.Text, Modifiability = Modifiability.Modifiable, Readability = Readability.Readable)]
        public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
        /// <summary>
        /// The property is get-only because the collection instance is fixed at construction.
        /// Callers add and remove tasks on it rather than assigning a new list.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets the tasks for this element.")]
        [Localizability(LocalizationCategory.None)]
        public ObservableCollection<object> Tasks => (ObservableCollection<object>)GetValue(TasksProperty);
        /// <summary>
        /// Title is the DefaultProperty named in the class attributes, so designers pick it first.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the title of this element.")]
        [Localizability(LocalizationCategory.Text, Modifiability = Modifiability.Modifiable, Readability = Readability.Readable)]
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the title background for this element.")]
        [Localizability(LocalizationCategory.None)]
        public Brush TitleBackground { get => (Brush)GetValue(TitleBackgroundProperty); set => SetValue(TitleBackgroundProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the title foreground for this element.")]
        [Localizability(LocalizationCategory.None)]
        public Brush TitleForeground { get => (Brush)GetValue(TitleForegroundProperty); set => SetValue(TitleForegroundProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the title FontFamily for this element.")]
        [Localizability(LocalizationCategory.None)]
        public FontFamily TitleFontFamily { get => (FontFamily)GetValue(TitleFontFamilyProperty); set => SetValue(TitleFontFamilyProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the title Margin for this element.")]
        [Localizability(LocalizationCategory.None)]
        public Thickness TitleMargin { get => (Thickness)GetValue(TitleMarginProperty); set => SetValue(TitleMarginProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the title FontWeight for this element.")]
        [Localizability(LocalizationCategory.None)]
        public FontWeight TitleFontWeight { get => (FontWeight)GetValue(TitleFontWeightProperty); set => SetValue(TitleFontWeightProperty, value); }
        /// <summary>
        /// The value is stored as a double in the same units WPF uses for FontSize.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the title FontSize for this element.")]
        [Localizability(LocalizationCategory.None)]
        public double TitleFontSize { get => (double)GetValue(TitleFontSizeProperty); set => SetValue(TitleFontSizeProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the Body Margin for this element.")]
        [Localizability(LocalizationCategory.None)]
        public Thickness BodyMargin { get => (Thickness)GetValue(BodyMarginProperty); set => SetValue(BodyMarginProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the body-border brush for this element.")]
        [Localizability(LocalizationCategory.None)]
        public Brush BodyBorderBrush { get => (Brush)GetValue(BodyBorderBrushProperty); set => SetValue(BodyBorderBrushProperty, value); }
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the body's shadow-border brush for this element.")]
        [Localizability(LocalizationCategory.None)]
        public Brush BodyShadowBorderBrush { get => (Brush)GetValue(BodyShadowBorderBrushProperty); set => SetValue(BodyShadowBorderBrushProperty, value); }
        /// <summary>
        /// The default thickness is zero on all sides, paired with the Transparent shadow brush
        /// default.
        /// </summary>
        [Bindable(true)]
        [Category("Common Properties")]
        [Description("Gets or sets the body shadow border thickness for this element.")]
        [Localizability(LocalizationCategory.None)]
        public Thickness BodyShadowBorderThickness { get => (Thickness)GetValue(BodyShadowBorderThicknessProperty); set => SetValue(BodyShadowBorderThicknessProperty, value); }

        /// <summary>
        /// The static constructor runs once, before the type is first used. Overriding
        /// DefaultStyleKey makes WPF look up a default style keyed by the Tile type. The class
        /// command bindings connect each routed command to its static execute and can-execute
        /// handlers for every Tile instance.
        /// </summary>
        static Tile()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Tile), new FrameworkPropertyMetadata(typeof(Tile)));
            CommandManager.RegisterClassCommandBinding(typeof(Tile), new CommandBinding(CloseCommand, CloseCommand_CommandExecuted, CloseCommand_CommandCanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(Tile), new CommandBinding(ToggleIsCustomizableCommand, ToggleIsCustomizableCommand_CommandExecuted, ToggleIsCustomizableCommand_CommandCanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(Tile), new CommandBinding(ToggleIsExpandedCommand, ToggleIsExpandedCommand_CommandExecuted, ToggleIsExpandedCommand_CommandCanExecute));
            CommandManager.RegisterClassCommandBinding(typeof(Tile), new CommandBinding(ToggleIsHelpShownCommand, ToggleIsHelpShownCommand_CommandExecuted, ToggleIsHelpShownCommand_CommandCanExecute));
            // This adds the Ctrl+F4 gesture after the bindings exist. The command and its gesture
            // list are static, so adding it here rather than in the instance constructor adds the
            // gesture only once instead of once per tile.
            StaticConstructorImplementation();
        }

        /// <summary>
        /// Gives each instance its own empty Tasks collection through the private key. This fires
        /// TasksProperty_PropertyChanged from null to the new collection, so a derived override of
        /// OnTasksChanged runs before the derived constructor body. No outside subscriber can exist
        /// yet to receive TasksChanged.
        /// </summary>
        public Tile()
        {
            SetValue(TasksPropertyKey, new ObservableCollection<object>());
        }

        /// <summary>
        /// Returns the Tiles that WpfHelp.FindVisualChildren collects beneath obj.
        /// </summary>
        public static List<Tile> FindTiles(DependencyObject obj)
        {
            return WpfHelp.FindVisualChildren<Tile>(obj);
        }

        private static void StaticConstructorImplementation()
        {
            // The third argument is the display text WPF associates with this gesture, which is
            // what a menu item bound to CloseCommand shows as its shortcut.
            CloseCommand.InputGestures.Add(new KeyGesture(Key.F4, ModifierKeys.Control, "F4 - Close Key"));
        }

        /// <summary>
        /// This runs before the new template is applied, while the field still refers to the
        /// outgoing PART_Title button. Detaching here means a replaced button no longer calls
        /// Title_ContextMenuOpening on this tile.
        /// </summary>
        private void PreOnApplyTemplate()
        {
            if (title != null)
            {
                title.ContextMenuOpening -= Title_ContextMenuOpening;
            }
        }

        /// <summary>
        /// Attaches the handler to the newly found button. The null check means nothing is attached
        /// when the lookup produced no button.
        /// </summary>
        private void PostOnApplyTemplate()
        {
            if (title != null)
            {
                title.ContextMenuOpening += Title_ContextMenuOpening;
            }
        }

        private void OnIsExpandedChangedImplementation(PropertyChangedEventArgs<bool> e)
        {
        }

        /// <summary>
        /// The four CanExecute implementations differ only in which UserActionState property they
        /// pass to OnCanExecuteUserAction. Close is governed by IsShownToggleState.
        /// </summary>
        private void OnToggleIsCustomizableCanExecuteImplementation(CanExecuteRoutedEventArgs e)
        {
            OnCanExecuteUserAction(IsCustomizableToggleStateProperty, e);
        }

        private void OnToggleIsExpandedCanExecuteImplementation(CanExecuteRoutedEventArgs e)
        {
            OnCanExecuteUserAction(IsExpandedToggleStateProperty, e);
        }

        private void OnToggleIsHelpShownCanExecuteImplementation(CanExecuteRoutedEventArgs e)
        {
            OnCanExecuteUserAction(IsHelpShownToggleStateProperty, e);
        }

        private void OnCloseCanExecuteImplementation(CanExecuteRoutedEventArgs e)
        {
            OnCanExecuteUserAction(IsShownToggleStateProperty, e);
        }

        /// <summary>
        /// Flips IsCustomizable. Whether the command may run is decided separately, on the
        /// CanExecute path, through IsCustomizableToggleState.
        /// </summary>
        private void OnToggleIsCustomizableExecutedImplementation(ExecutedRoutedEventArgs e)
        {
            ToggleBooleanProperty(IsCustomizableProperty, IsCustomizableToggleStateProperty, e);
        }

        private void OnToggleIsExpandedExecutedImplementation(ExecutedRoutedEventArgs e)
        {
            ToggleBooleanProperty(IsExpandedProperty, IsExpandedToggleStateProperty, e);
        }

        private void OnToggleIsHelpShownExecutedImplementation(ExecutedRoutedEventArgs e)
        {
            ToggleBooleanProperty(IsHelpShownProperty, IsHelpShownToggleStateProperty, e);
        }

        /// <summary>
        /// Marks the event handled so the Close routed command stops here instead of continuing to
        /// ancestor elements, then hides the tile.
        /// </summary>
        private void OnCloseExecutedImplementation(ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Hides the tile first, then clears keyboard focus with Keyboard.Focus(null), so focus is
        /// not left on an element inside the tile just hidden.
        /// </summary>
        private void Close()
        {
            IsShown = false;
            Keyboard.Focus(null);
        }

        /// <summary>
        /// This is the shared CanExecute logic. Setting ContinueRouting to false and Handled to
        /// true makes this tile's answer final, so an outer element handling the same command
        /// cannot change it. Example: IsExpandedToggleState = Disabled gives CanExecute false, so a
        /// button bound to ToggleIsExpandedCommand inside the tile is disabled.
        /// </summary>
        private void OnCanExecuteUserAction(DependencyProperty stateProperty, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CanToggleUserAction(stateProperty);
            e.ContinueRouting = false;
            e.Handled = true;
        }

        /// <summary>
        /// Reads the boolean, negates it and stores the result, so IsExpanded true becomes false on
        /// the first call and true again on the second. The change callback then raises the
        /// matching ...Changed event. Handled is set first so the routed command stops at this
        /// tile.
        /// </summary>
        private void ToggleBooleanProperty(DependencyProperty property, DependencyProperty stateProperty, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            bool current = (bool)GetValue(property);
            SetValue(property, !current);
        }

        /// <summary>
        /// Only Disabled blocks an action. Any other UserActionState value, including Hidden,
        /// counts as allowed, so hiding an action's button does not by itself stop its command or
        /// key gesture.
        /// </summary>
        private bool CanToggleUserAction(DependencyProperty actionStateProperty)
        {
            return ((UserActionState)GetValue(actionStateProperty) != UserActionState.Disabled);
        }

        /// <summary>
        /// Handles ContextMenuOpening on the PART_Title button. Focus first moves to the next
        /// element in traversal order, both for mouse and keyboard requests.
        /// </summary>
        private void Title_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // Both coordinates are -1 when WPF reports a keyboard request, such as Shift+F10, so
            // there is no mouse point to place the menu at. The branch anchors the button's
            // ContextMenu below the button, opens it itself and marks the event handled so WPF
            // does not open it again at its own position.
            if ((e.CursorLeft == -1) && (e.CursorTop == -1))
            {
                // The cast targets FrameworkElement because this handler is attached only to the
                // PART_Title Button.
                FrameworkElement frameworkElement = (FrameworkElement)sender;
                ContextMenu contextMenu =  frameworkElement.ContextMenu;
                contextMenu.PlacementTarget = frameworkElement;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Class-level handlers receive as sender the Tile the command reached. Each static handler
        /// casts it and calls a protected virtual so subclasses can replace or extend the behavior,
        /// and the same pattern repeats for every command below.
        /// </summary>
        private static void CloseCommand_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ((Tile)sender).OnCloseExecuted(e);
        }

        /// <summary>
        /// An override that skips the base call bypasses the default close behavior entirely,
        /// including setting Handled and clearing focus.
        /// </summary>
        protected virtual void OnCloseExecuted(ExecutedRoutedEventArgs e)
        {
            OnCloseExecutedImplementation(e);
        }

        private static void CloseCommand_CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ((Tile)sender).OnCloseCanExecute(e);
        }

        /// <summary>
        /// By default, whether Close can run follows IsShownToggleState.
        /// </summary>
        protected virtual void OnCloseCanExecute(CanExecuteRoutedEventArgs e)
        {
            OnCloseCanExecuteImplementation(e);
        }

        private static void ToggleIsCustomizableCommand_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ((Tile)sender).OnToggleIsCustomizableExecuted(e);
        }

        /// <summary>
        /// By default this toggles IsCustomizable, and an override can add work before or after
        /// calling base.
        /// </summary>
        protected virtual void OnToggleIsCustomizableExecuted(ExecutedRoutedEventArgs e)
        {
            OnToggleIsCustomizableExecutedImplementation(e);
        }

        private static void ToggleIsCustomizableCommand_CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ((Tile)sender).OnToggleIsCustomizableCanExecute(e);
        }

        protected virtual void OnToggleIsCustomizableCanExecute(CanExecuteRoutedEventArgs e)
        {
            OnToggleIsCustomizableCanExecuteImplementation(e);
        }

        private static void ToggleIsExpandedCommand_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ((Tile)sender).OnToggleIsExpandedExecuted(e);
        }

        /// <summary>
        /// By default this toggles IsExpanded, which in turn raises IsExpandedChanged through the
        /// property callback.
        /// </summary>
        protected virtual void OnToggleIsExpandedExecuted(ExecutedRoutedEventArgs e)
        {
            OnToggleIsExpandedExecutedImplementation(e);
        }

        private static void ToggleIsExpandedCommand_CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ((Tile)sender).OnToggleIsExpandedCanExecute(e);
        }

        protected virtual void OnToggleIsExpandedCanExecute(CanExecuteRoutedEventArgs e)
        {
            OnToggleIsExpandedCanExecuteImplementation(e);
        }

        private static void ToggleIsHelpShownCommand_CommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ((Tile)sender).OnToggleIsHelpShownExecuted(e);
        }

        /// <summary>
        /// By default this toggles IsHelpShown, which raises IsHelpShownChanged when the value
        /// changes.
        /// </summary>
        protected virtual void OnToggleIsHelpShownExecuted(ExecutedRoutedEventArgs e)
        {
            OnToggleIsHelpShownExecutedImplementation(e);
        }

        private static void ToggleIsHelpShownCommand_CommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ((Tile)sender).OnToggleIsHelpShownCanExecute(e);
        }

        protected virtual void OnToggleIsHelpShownCanExecute(CanExecuteRoutedEventArgs e)
        {
            OnToggleIsHelpShownCanExecuteImplementation(e);
        }

        /// <summary>
        /// Property-changed callbacks like this one unbox WPF's old and new values into a typed
        /// PropertyChangedEventArgs and dispatch through the instance's virtual hook. Per-property
        /// logic therefore never has to handle DependencyPropertyChangedEventArgs or object values.
        /// </summary>
        private static void HeaderProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnHeaderChanged(new PropertyChangedEventArgs<string>((string)e.OldValue, (string)e.NewValue));
        }

        /// <summary>
        /// Subclasses overriding any On...Changed method must call base to keep the public event
        /// firing for subscribers.
        /// </summary>
        protected virtual void OnHeaderChanged(PropertyChangedEventArgs<string> e)
        {
            RaisePropertyChangedEvent(HeaderChanged, e);
        }

        private static void HealthStatusProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnHealthStatusChanged(new PropertyChangedEventArgs<HealthStatus>((HealthStatus)e.OldValue, (HealthStatus)e.NewValue));
        }

        protected virtual void OnHealthStatusChanged(PropertyChangedEventArgs<HealthStatus> e)
        {
            RaisePropertyChangedEvent(HealthStatusChanged, e);
        }

        private static void IconProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIconChanged(new PropertyChangedEventArgs<ScalableImageSource>((ScalableImageSource)e.OldValue, (ScalableImageSource)e.NewValue));
        }

        protected virtual void OnIconChanged(PropertyChangedEventArgs<ScalableImageSource> e)
        {
            RaisePropertyChangedEvent(IconChanged, e);
        }

        private static void IconOverlayProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIconOverlayChanged(new PropertyChangedEventArgs<ScalableImageSource>((ScalableImageSource)e.OldValue, (ScalableImageSource)e.NewValue));
        }

        protected virtual void OnIconOverlayChanged(PropertyChangedEventArgs<ScalableImageSource> e)
        {
            RaisePropertyChangedEvent(IconOverlayChanged, e);
        }

        private static void IsCustomizableProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsCustomizableChanged(new PropertyChangedEventArgs<bool>((bool)e.OldValue, (bool)e.NewValue));
        }

        protected virtual void OnIsCustomizableChanged(PropertyChangedEventArgs<bool> e)
        {
            RaisePropertyChangedEvent(IsCustomizableChanged, e);
        }

        private static void IsCustomizableToggleStateProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsCustomizableToggleStateChanged(new PropertyChangedEventArgs<UserActionState>((UserActionState)e.OldValue, (UserActionState)e.NewValue));
        }

        protected virtual void OnIsCustomizableToggleStateChanged(PropertyChangedEventArgs<UserActionState> e)
        {
            RaisePropertyChangedEvent(IsCustomizableToggleStateChanged, e);
        }

        private static void IsExpandedProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsExpandedChanged(new PropertyChangedEventArgs<bool>((bool)e.OldValue, (bool)e.NewValue));
        }

        /// <summary>
        /// Calls the private implementation hook first and raises IsExpandedChanged after it
        /// returns.
        /// </summary>
        protected virtual void OnIsExpandedChanged(PropertyChangedEventArgs<bool> e)
        {
            OnIsExpandedChangedImplementation(e);
            RaisePropertyChangedEvent(IsExpandedChanged, e);
        }

        private static void IsExpandedToggleStateProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsExpandedToggleStateChanged(new PropertyChangedEventArgs<UserActionState>((UserActionState)e.OldValue, (UserActionState)e.NewValue));
        }

        protected virtual void OnIsExpandedToggleStateChanged(PropertyChangedEventArgs<UserActionState> e)
        {
            RaisePropertyChangedEvent(IsExpandedToggleStateChanged, e);
        }

        private static void IsHelpShownProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsHelpShownChanged(new PropertyChangedEventArgs<bool>((bool)e.OldValue, (bool)e.NewValue));
        }

        protected virtual void OnIsHelpShownChanged(PropertyChangedEventArgs<bool> e)
        {
            RaisePropertyChangedEvent(IsHelpShownChanged, e);
        }

        private static void IsHelpShownToggleStateProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsHelpShownToggleStateChanged(new PropertyChangedEventArgs<UserActionState>((UserActionState)e.OldValue, (UserActionState)e.NewValue));
        }

        protected virtual void OnIsHelpShownToggleStateChanged(PropertyChangedEventArgs<UserActionState> e)
        {
            RaisePropertyChangedEvent(IsHelpShownToggleStateChanged, e);
        }

        private static void IsShownProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsShownChanged(new PropertyChangedEventArgs<bool>((bool)e.OldValue, (bool)e.NewValue));
        }

        /// <summary>
        /// Raised with old true and new false when Close runs, which is how outside code can learn
        /// that the tile was closed.
        /// </summary>
        protected virtual void OnIsShownChanged(PropertyChangedEventArgs<bool> e)
        {
            RaisePropertyChangedEvent(IsShownChanged, e);
        }

        private static void IsShownToggleStateProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnIsShownToggleStateChanged(new PropertyChangedEventArgs<UserActionState>((UserActionState)e.OldValue, (UserActionState)e.NewValue));
        }

        protected virtual void OnIsShownToggleStateChanged(PropertyChangedEventArgs<UserActionState> e)
        {
            RaisePropertyChangedEvent(IsShownToggleStateChanged, e);
        }

        private static void StateProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnStateChanged(new PropertyChangedEventArgs<ControlState>((ControlState)e.OldValue, (ControlState)e.NewValue));
        }

        protected virtual void OnStateChanged(PropertyChangedEventArgs<ControlState> e)
        {
            RaisePropertyChangedEvent(StateChanged, e);
        }

        private static void SubtitleProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnSubtitleChanged(new PropertyChangedEventArgs<string>((string)e.OldValue, (string)e.NewValue));
        }

        protected virtual void OnSubtitleChanged(PropertyChangedEventArgs<string> e)
        {
            RaisePropertyChangedEvent(SubtitleChanged, e);
        }

        /// <summary>
        /// The first call to this callback comes from the instance constructor, when Tasks goes
        /// from null to the new collection.
        /// </summary>
        private static void TasksProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTasksChanged(new PropertyChangedEventArgs<ObservableCollection<object>>((ObservableCollection<object>)e.OldValue, (ObservableCollection<object>)e.NewValue));
        }

        protected virtual void OnTasksChanged(PropertyChangedEventArgs<ObservableCollection<object>> e)
        {
            RaisePropertyChangedEvent(TasksChanged, e);
        }

        private static void TitleProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTitleChanged(new PropertyChangedEventArgs<string>((string)e.OldValue, (string)e.NewValue));
        }

        protected virtual void OnTitleChanged(PropertyChangedEventArgs<string> e)
        {
            RaisePropertyChangedEvent(TitleChanged, e);
        }

        private static void TitleBackgroundProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTitleBackgroundChanged(new PropertyChangedEventArgs<Brush>((Brush)e.OldValue, (Brush)e.NewValue));
        }

        protected virtual void OnTitleBackgroundChanged(PropertyChangedEventArgs<Brush> e)
        {
            RaisePropertyChangedEvent(TitleBackgroundChanged, e);
        }

        private static void TitleForegroundProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTitleForegroundChanged(new PropertyChangedEventArgs<Brush>((Brush)e.OldValue, (Brush)e.NewValue));
        }

        protected virtual void OnTitleForegroundChanged(PropertyChangedEventArgs<Brush> e)
        {
            RaisePropertyChangedEvent(TitleForegroundChanged, e);
        }

        private static void TitleFontFamilyProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTitleFontFamilyChanged(new PropertyChangedEventArgs<FontFamily>((FontFamily)e.OldValue, (FontFamily)e.NewValue));
        }

        protected virtual void OnTitleFontFamilyChanged(PropertyChangedEventArgs<FontFamily> e)
        {
            RaisePropertyChangedEvent(TitleFontFamilyChanged, e);
        }

        private static void TitleMarginProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTitleMarginChanged(new PropertyChangedEventArgs<Thickness>((Thickness)e.OldValue, (Thickness)e.NewValue));
        }

        protected virtual void OnTitleMarginChanged(PropertyChangedEventArgs<Thickness> e)
        {
            RaisePropertyChangedEvent(TitleMarginChanged, e);
        }

        private static void TitleFontWeightProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTitleFontWeightChanged(new PropertyChangedEventArgs<FontWeight>((FontWeight)e.OldValue, (FontWeight)e.NewValue));
        }

        protected virtual void OnTitleFontWeightChanged(PropertyChangedEventArgs<FontWeight> e)
        {
            RaisePropertyChangedEvent(TitleFontWeightChanged, e);
        }

        private static void TitleFontSizeProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnTitleFontSizeChanged(new PropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
        }

        protected virtual void OnTitleFontSizeChanged(PropertyChangedEventArgs<double> e)
        {
            RaisePropertyChangedEvent(TitleFontSizeChanged, e);
        }

        private static void BodyMarginProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnBodyMarginChanged(new PropertyChangedEventArgs<Thickness>((Thickness)e.OldValue, (Thickness)e.NewValue));
        }

        protected virtual void OnBodyMarginChanged(PropertyChangedEventArgs<Thickness> e)
        {
            RaisePropertyChangedEvent(BodyMarginChanged, e);
        }

        private static void BodyBorderBrushProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnBodyBorderBrushChanged(new PropertyChangedEventArgs<Brush>((Brush)e.OldValue, (Brush)e.NewValue));
        }

        protected virtual void OnBodyBorderBrushChanged(PropertyChangedEventArgs<Brush> e)
        {
            RaisePropertyChangedEvent(BodyBorderBrushChanged, e);
        }

        private static void BodyShadowBorderBrushProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnBodyShadowBorderBrushChanged(new PropertyChangedEventArgs<Brush>((Brush)e.OldValue, (Brush)e.NewValue));
        }

        protected virtual void OnBodyShadowBorderBrushChanged(PropertyChangedEventArgs<Brush> e)
        {
            RaisePropertyChangedEvent(BodyShadowBorderBrushChanged, e);
        }

        private static void BodyShadowBorderThicknessProperty_PropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Tile)o).OnBodyShadowBorderThicknessChanged(new PropertyChangedEventArgs<Thickness>((Thickness)e.OldValue, (Thickness)e.NewValue));
        }

        protected virtual void OnBodyShadowBorderThicknessChanged(PropertyChangedEventArgs<Thickness> e)
        {
            RaisePropertyChangedEvent(BodyShadowBorderThicknessChanged, e);
        }

        /// <summary>
        /// The handler arrives as a parameter, so the null check and the call use the same snapshot
        /// of the event's delegate list, and a subscriber removed between the two cannot make it
        /// null. With no subscribers the value is null and nothing is raised. Otherwise the
        /// handlers run synchronously in subscription order, inside WPF's property-changed
        /// callback.
        /// </summary>
        private void RaisePropertyChangedEvent<T>(System.EventHandler<PropertyChangedEventArgs<T>> eh, PropertyChangedEventArgs<T> e)
        {
            if (eh != null)
            {
                eh(this, e);
            }
        }

        /// <summary>
        /// Order matters here: detach from the old PART_Title before base.OnApplyTemplate, look up
        /// the new part, then attach. WPF calls this whenever a template is applied, so it can run
        /// more than once for the same tile.
        /// </summary>
        public override void OnApplyTemplate()
        {
            PreOnApplyTemplate();
            base.OnApplyTemplate();
            // Looks up the part named in the class's TemplatePart attribute, so the name in the
            // template must match exactly for the context-menu handling to work.
            title = WpfHelp.GetTemplateChild<Button>(this, "PART_Title");
            PostOnApplyTemplate();
        }
    }
}
