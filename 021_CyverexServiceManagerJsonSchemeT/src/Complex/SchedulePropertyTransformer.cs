/*
 * Converts a property of the schedule graph type into an in-place schedule form field, copying
 * name, label, read-only flag, required flag and tooltip from the common properties.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;
using Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;
using AutoMapper;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.JsonScheme.Strings;
using Cyverex.ServiceManager.JsonScheme.UserControls.Jobs;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Complex;

/// <summary>
/// Registered for the "cyverex.graph.schedule" name, separate from the "*" entry that
/// ComplexPropertyTransformer fills with the same output control.
/// </summary>
[GraphType("cyverex.graph.schedule", false)]
internal class SchedulePropertyTransformer : PropertyTransformer
{
    public SchedulePropertyTransformer(ISchemeRequestContext context, IMapper mapper)
        : base(context, mapper)
    {
    }

    protected override FormField Convert(PropertyDescriptions properyDescriptions)
    {
        (var commonProperties, var decoratorsInfo, var collectionProperties,
            var edmType) = properyDescriptions;
        (
            var name,
            var caption,
            var readOnly,
            var required,
            var hiddenIfEmpty,
            var isCollection,
            var tooltip,
            var placeholder,
            var isDeprecated,
            var selection,
            var possibleValues,
            var queryPickerAnnotation
            ) = commonProperties;


        // Differs from the result of the "*" transformer only in also setting Required.
        var schedule = new InplaceSchedule()
        {
            Name = name,
            Label = StringUtils.MakeLabel(caption, name, context.IsAdminUI),
            ReadOnly = readOnly,
            Required = required,
            Tooltip = tooltip,
        };

        return schedule;
    }
}
