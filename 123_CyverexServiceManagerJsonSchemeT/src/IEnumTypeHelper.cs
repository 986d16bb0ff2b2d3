/*
 * Works with EDM enum types: it lists members with display entries taken from possible values,
 * turns a property value into a display form, and extracts the numeric values a property value
 * holds.
 */
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts;

public interface IEnumTypeHelper
{
    IEnumerable<EnumValue> GetMembers(IEdmEnumType type, PossibleValues possibleValues);
    object GetDisplayValue(IEdmEnumType type, object propertyValue, PossibleValues possibleValues, bool joinValues);
    IEnumerable<long> GetValues(IEdmEnumType type, object propertyValue);
}
