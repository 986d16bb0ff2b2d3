/*
 * Copies a picker column description from a graph record into plain properties, one Get call per
 * property, keyed by the property name. For example, the key "DisplayName" fills DisplayName.
 * QueryPickerAnnotation builds one of these for each item in its Columns list.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.ProcessDefinitions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Defines an annotation for defining a picker column.
    /// </summary>
    public class QueryPickerColumn
    {
        public QueryPickerColumn(GraphObject complexRecord)
        {
            this.Name = complexRecord.Get<string>(nameof(Name), null);
            this.DisplayName = complexRecord.Get<string>(nameof(DisplayName), null);
            this.FormatValue = complexRecord.Get<string>(nameof(FormatValue), null);
            this.NullValueDecorator = complexRecord.Get<string>(nameof(NullValueDecorator), null);
            // Read as bool? with null as the fallback, so an unset value stays distinct from
            // false.
            this.SupportsSorting = complexRecord.Get<bool?>(nameof(SupportsSorting), null);
        }
        public string Name {get; set;}
        public string DisplayName {get;set;}
        public string FormatValue { get; set; }
        public string NullValueDecorator { get; set; }
        public bool? SupportsSorting {get;set;}
    }
}
