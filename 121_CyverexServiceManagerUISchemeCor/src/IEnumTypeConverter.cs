/*
 * Converts between EDM enum types and UI values by listing members under possible-value
 * constraints, building display values and extracting numeric values.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.UIScheme.Core;

public interface IEnumTypeConverter
{
    IEnumerable<EnumValue> GetMembers(IEdmEnumType type, PossibleValues possibleValues);

    object GetDisplayValue(IEdmEnumType type, object propertyValue, PossibleValues possibleValues, bool joinValues);

    object GetDisplayValue(object propertyValue, PossibleValues possibleValues);

    IEnumerable<long> GetValues(IEdmEnumType type, object propertyValue);
}
