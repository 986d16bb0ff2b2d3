/*
 * Describes one report column: its source property name, header text, EDM type, enum possible
 * values and the text shown for null. For expanded structured properties it also holds the child
 * columns.
 */
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Reporting.Csv;

internal class CsvProperty
{
    internal string Name { get; set; }

    internal PossibleValues PossibleValues { get; set; }

    internal string DisplayName { get; set; }

    internal bool Expanded { get; set; }

    internal List<CsvProperty> Children { get; set; }

    internal IEdmTypeReference Type { get; set; }

    internal string NullValueDecorator { get; set; }
}
