using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;
using Cyverex.ServiceManager.UIScheme.Core.Commands;
using Cyverex.ServiceManager.UIScheme.Core.Containers;
using Cyverex.ServiceManager.UIScheme.Core.Custom;
using Cyverex.ServiceManager.UIScheme.Core.Filtering;
using Cyverex.ServiceManager.UIScheme.Core.Lists;
using Cyverex.ServiceManager.UIScheme.Core.Navigation;
using Cyverex.ServiceManager.UIScheme.Core.Styles;
using Cyverex.ServiceManager.UIScheme.Core.Surfaces;
using Cyverex.ServiceManager.UIScheme.Core.Utilities;
using Newtonsoft.Json;
using System.Runtime.Serialization;
namespace Cyverex.ServiceManager.UIScheme.Core
{
    /// <summary>
    /// Every concrete component that can appear in a scheme tree is listed here for data-contract
    /// serialisation; a new subtype needs its own entry.
    /// </summary>
    [KnownType(typeof(Button))]
    [KnownType(typeof(Checkbox))]
    [KnownType(typeof(TextField))]
    [KnownType(typeof(MultiValue))]
    [KnownType(typeof(Div))]
    [KnownType(typeof(GroupBox))]
    [KnownType(typeof(Section))]
    [KnownType(typeof(Text))]
    [KnownType(typeof(Stack))]
    [KnownType(typeof(MessageBar))]
    [KnownType(typeof(Image))]
    [KnownType(typeof(Callout))]
    [KnownType(typeof(Panel))]
    [KnownType(typeof(DetailsList))]
    [KnownType(typeof(Sticky))]
    [KnownType(typeof(ScrollablePane))]
    [KnownType(typeof(CommandBar))]
    [KnownType(typeof(Modal))]
    [KnownType(typeof(SearchBox))]
    [KnownType(typeof(DropDown))]
    [KnownType(typeof(CollapsibleSection))]
    [KnownType(typeof(ObjectListEditor))]
    [KnownType(typeof(Icon))]
    [KnownType(typeof(PageContent))]
    [KnownType(typeof(DateTimePicker))]
    [KnownType(typeof(Label))]
    [KnownType(typeof(NavigationPropertyLink))]
    [KnownType(typeof(QuickFilterBar))]
    [KnownType(typeof(Pivot))]
    [KnownType(typeof(ObjectTitle))]
    [KnownType(typeof(ObjectIcon))]
    [KnownType(typeof(InplaceSchedule))]
    [KnownType(typeof(SoftLinkCollection))]
    public abstract class UIComponent
    {
        /// <summary>
        /// UIID is this prefix plus the dashed runtime type name with no word dropped, e.g.
        /// "ui:text-field" for TextField.
        /// </summary>
        public const string Prefix = "ui:";

        protected UIComponent()
        {
            UIID = Prefix + StringUtils.GetDashedId(GetType().Name, false);
        }

        public string UIID { get; protected set; }

        /// <summary>
        /// An unique identifier of UIComponent.
        /// For example, "name" attribute in form/TextField.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The scheme context that holds data about scheme: current object, odata type, etc.
        /// </summary>
        public string ContextId { get; set; }

        /// <summary>
        /// The CSS styles which are specific for this component.
        /// Example: { "background": "#f4f4f4" }
        /// For that CSS, angular will render: {*componentId*} {*componentType*} { background: "#f4f4f4"; }
        /// </summary>
        public CssStyle Style { get; set; }

        /// <summary>
        /// Name of model field that should be binded to form control in UI
        /// </summary>
        public string ModelProperty { get; set; }

        public string ODataType { get; set; }

        /// <summary>
        /// Used only on the server for ordering and never serialised.
        /// </summary>
        [JsonIgnore]
        public long FormOrder { get; set; }

        public UIAction? InitAction { get; set; }
        public string? DependsOn { get; set; }
        public string? FormatValue { get; set; }
    }
}
