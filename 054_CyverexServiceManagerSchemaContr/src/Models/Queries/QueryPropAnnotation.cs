/*
 * Builds a display description for a query property that is not part of the schema, from a target
 * string and a graph record. The target sets the type, and sometimes the name. The record supplies
 * order, limits, operators, selected fields and an optional nested QueryPickerAnnotation.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.ProcessDefinitions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Linq;
using EnsureThat;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Defines an annotation for defining how to display non schema query properties.
    /// </summary>
    public class QueryPropAnnotation
    {
        public QueryPropAnnotation(string target, GraphObject complexRecord)
        {
            // target must not be null. "user/manager" gives TargetType "user" and Name "manager";
            // with more slashes, as in "a/b/c", the middle part is dropped.
            var items = target.Split("/");
            if (items.Length > 1)
            {
                this.TargetType = items.First();
                this.Name = items.Last();
            }
            else
            {
                // With no slash, the whole target becomes the type, and Name and DisplayName come
                // from the record; in the slash branch DisplayName stays null.
                this.TargetType = target;
                this.Name = complexRecord.Get<string>(nameof(Name), null);
                this.DisplayName = complexRecord.Get<string>(nameof(DisplayName), null);
            }
            this.Required = complexRecord.Get<bool?>(nameof(Required), null);
            // Order and MaxItems pass 0 as their fallback, so they are never null.
            this.Order = complexRecord.Get<int>(nameof(Order), 0);
            this.MaxItems = complexRecord.Get<int>(nameof(MaxItems), 0);

            this.Type = complexRecord.Get<string>(nameof(Type), null);
            this.AppliesTo = complexRecord.Get<string>(nameof(AppliesTo), null);
            // The logical operator is matched case-sensitively; an absent or unparsable value
            // leaves LogicalOperator null.
            var logicalOperatorValue = complexRecord.Get<string>(nameof(this.LogicalOperator), null);
            if(logicalOperatorValue != null && Enum.TryParse(typeof(logicalOperator), logicalOperatorValue, out var parsedLogicalOperator)) {
                this.LogicalOperator = (logicalOperator)parsedLogicalOperator;
            }
            // Unlike the logical operator, the comparison operator is parsed with ignoreCase set
            // to true.
            var comparisonOperatorValue = complexRecord.Get<string>(nameof(this.CompareOperator), null);
            if(comparisonOperatorValue != null && Enum.TryParse(typeof(comparisonOperator), comparisonOperatorValue, true, out var parsedComparisonOperator)) {
                this.CompareOperator = (comparisonOperator)parsedComparisonOperator;
            }
            this.Select = complexRecord.Get<string[]>(nameof(Select), null);

            // Picker is fetched untyped. Only a GraphObject value produces a
            // QueryPickerAnnotation; any other value leaves Picker null.
            var picker = complexRecord.Get(nameof(Picker));   
            if (picker is GraphObject)
            {
                this.Picker = new QueryPickerAnnotation(picker as GraphObject);
            }
        }
        public string TargetType {get;set;}
        public string Name {get;set;}
        public int Order { get; set; }
        public bool? Required {get;set;}
        public int MaxItems {get;set;}
        public string Type {get;set;}
        public string AppliesTo {get;set;}
        public logicalOperator? LogicalOperator {get;set;}
        public comparisonOperator? CompareOperator {get;set;}
        public string[] Select {get;set;}
        public QueryPickerAnnotation Picker { get; set; }
        public string DisplayName { get; set; }
    }
}
