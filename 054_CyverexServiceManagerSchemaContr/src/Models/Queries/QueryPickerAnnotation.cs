/*
 * Turns a query picker definition held in a graph record into a plain object. Each scalar is read
 * by its property name, and nested QueryPickerColumn and QueryPickerEntitySet objects are built
 * from the record's Columns and EntitySets lists. QueryPropAnnotation creates one when its record
 * carries a Picker graph object.
 */
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.ProcessDefinitions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using EnsureThat;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Defines an annotation for defining a query picker.
    /// </summary>
    public class QueryPickerAnnotation
    {
        /// <summary>
        /// Keys are the PascalCase property names produced by nameof, so the record must use
        /// "Name", "ShortName" and so on.
        /// </summary>
        public QueryPickerAnnotation(GraphObject complexRecord)
        {
            this.Name = complexRecord.Get<string>(nameof(Name), null);
            this.ShortName = complexRecord.Get<string>(nameof(ShortName), null);
            this.LinkActionName = complexRecord.Get<string>(nameof(LinkActionName), null);
            this.UnlinkActionName = complexRecord.Get<string>(nameof(UnlinkActionName), null);
            this.Path = complexRecord.Get<string>(nameof(Path), null);
            // MultiSelect is declared bool? but is read as bool with false passed as the fallback,
            // so after construction it always holds true or false.
            this.MultiSelect = complexRecord.Get<bool>(nameof(MultiSelect), false);

            // Columns and EntitySets stay null when the record yields no list; otherwise each item
            // is wrapped in its own constructor and the result is copied into an array by ToArray.
            var columns = complexRecord.Get<IEnumerable<GraphObject>>(nameof(Columns), null);
            if (columns != null)
            {
                this.Columns = columns.Select((item) => new QueryPickerColumn(item)).ToArray();
            }
            var entitySets = complexRecord.Get<IEnumerable<GraphObject>>(nameof(EntitySets), null);
            if (entitySets != null)
            {
                this.EntitySets = entitySets.Select((item) => new QueryPickerEntitySet(item)).ToArray();
            }

            // Scope is read directly as a QueryPickerEntitySet, not built through that type's
            // constructor as the EntitySets items are.
            this.Scope = complexRecord.Get<QueryPickerEntitySet>(nameof(Scope), null);
        }
        public string Name {get; set;}
        public string ShortName {get;set;}
        public string LinkActionName { get; set; }
        public string UnlinkActionName { get; set; }
        public string Path {get;set;}
        public QueryPickerColumn[] Columns {get;set;}
        public bool? MultiSelect {get;set;}
        public QueryPickerEntitySet[] EntitySets {get;set;}
        public QueryPickerEntitySet Scope { get; set; }
    }
}
