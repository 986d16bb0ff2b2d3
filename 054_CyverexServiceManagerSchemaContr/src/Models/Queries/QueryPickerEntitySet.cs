/*
 * Copies an entity set description from a graph record into plain properties, using each
 * property's name as the key and passing null as the fallback. QueryPickerAnnotation creates one
 * of these for each item in its EntitySets list.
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
    ///  Defines an annotation for defining a picker entity set.
    /// </summary>
    public class QueryPickerEntitySet
    {
        public QueryPickerEntitySet(GraphObject complexRecord)
        {
            this.Name = complexRecord.Get<string>(nameof(Name), null);
            this.Path = complexRecord.Get<string>(nameof(Path), null);
            this.ObjectType = complexRecord.Get<string>(nameof(ObjectType), null);
            this.Filter = complexRecord.Get<string>(nameof(Filter), null);
            this.Select = complexRecord.Get<string>(nameof(Select), null);
            // DefaultOrder is read as a whole string array in one call; its entries are neither
            // split nor checked here.
            this.DefaultOrder = complexRecord.Get<string[]>(nameof(DefaultOrder), null);
        }
        public string Name {get;set;}
        public string Path {get;set;}
        public string ObjectType {get;set;}
        public string Filter {get;set;}
        public string Select {get;set;}
        public string[] DefaultOrder { get; set; }
    }
}
