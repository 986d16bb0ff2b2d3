/*
 * Abstract base for the JSON-described UI components, holding the shared type, id, name, font and
 * binding properties. The KnownType list registers concrete component types so that a
 * data-contract serializer can handle them when they are declared only through this base type.
 * Each instance fills Type in its constructor from its runtime class name. Subclasses therefore
 * get a default component name without setting it, and a deserializer or caller may still
 * overwrite it.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using Cyverex.ServiceManager.JsonScheme.Contracts.Cards;
using Cyverex.ServiceManager.JsonScheme.Contracts.Charts;
using Cyverex.ServiceManager.JsonScheme.Contracts.Counters;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Graphics;
using Cyverex.ServiceManager.JsonScheme.Contracts.Layout;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Navigation;
using Cyverex.ServiceManager.JsonScheme.Contracts.Pickers;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Contracts.Styles;
using Cyverex.ServiceManager.JsonScheme.Contracts.Surfaces;
using Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;
using Cyverex.ServiceManager.JsonScheme.Contracts.Widgets;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Base;

/// <summary>
/// General UI component properties
/// </summary>
[KnownType(typeof(Activity))]
[KnownType(typeof(ActivityItem))]
[KnownType(typeof(BasicList))]
[KnownType(typeof(Button))]
[KnownType(typeof(Callout))]
[KnownType(typeof(Checkbox))]
[KnownType(typeof(ContextPanel))]
[KnownType(typeof(Counters.Counter))]
[KnownType(typeof(CounterSeries))]
[KnownType(typeof(DateTimeBox))]
[KnownType(typeof(DateTimeRange))]
[KnownType(typeof(DetailsList))]
[KnownType(typeof(DropDown))]
[KnownType(typeof(DatasetWidget))]
[KnownType(typeof(EmptyItem))]
[KnownType(typeof(Facts))]
[KnownType(typeof(FixedList))]
[KnownType(typeof(Gauge))]
[KnownType(typeof(Html))]
[KnownType(typeof(MultiCheckbox))]
[KnownType(typeof(MultiValue))]
[KnownType(typeof(LineChart))]
[KnownType(typeof(Icon))]
[KnownType(typeof(Image))]
[KnownType(typeof(Link))]
[KnownType(typeof(ObjectTitle))]
[KnownType(typeof(ObjectLink))]
[KnownType(typeof(ObjectPicker))]
[KnownType(typeof(ODataWidget))]
[KnownType(typeof(Panel))]
[KnownType(typeof(PieChart))]
[KnownType(typeof(Pivot))]
[KnownType(typeof(ProtectedObjects))]
[KnownType(typeof(Scheme))]
[KnownType(typeof(Separator))]
[KnownType(typeof(TextField))]
[KnownType(typeof(TimeSeries))]
[KnownType(typeof(Text))]
[KnownType(typeof(Widget))]
public abstract class UIItem
{
	/// <summary>
	/// Runs before any subclass constructor, yet GetType returns the concrete subclass, so the
	/// generated name reflects the actual component class.
	/// </summary>
	protected UIItem()
	{
		// Keeps every word because skipLastWord is false, so DropDown becomes "drop-down" and
		// Checkbox becomes "checkbox".
		Type = IdTools.GetDashedId(this.GetType().Name, false);
	}

	/// <summary>
	/// The UI component name or type.
	/// </summary>
	[Required]
	public string Type { get; set; }

	/// <summary>
	/// A unique identifier of the component. Gets appended to the HTML id attribute if defined.
	/// </summary>
	public string? Id { get; set; }

	/// <summary>
	/// The name of the component, gets appended as an attribute for the rendered HTML.
	/// </summary>
	public string? Name { get; set; }

	public FontSize? FontSize { get; set; }

	public FontWeight? FontWeight { get; set; }

	/// <summary>
	/// Maps names to binding expressions; it is not initialized here, so it stays null until it is
	/// assigned.
	/// </summary>
	public Dictionary<string, string> Bindings { get; set; }
}
