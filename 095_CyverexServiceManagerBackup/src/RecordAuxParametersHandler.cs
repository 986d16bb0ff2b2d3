/*
 * Copies the values of the properties that the entity's type marks as auxiliary history properties
 * into the record's "parameters" entries. Each value is taken from the matching change, or else
 * from the entity's current value.
 */
using Cyverex.ServiceManager.Backup.Cache;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public class RecordAuxParametersHandler : IRecordHandler
    {
        private readonly ILog logger;
        private readonly IAnnotationLookup annotationLookup;

        public RecordAuxParametersHandler(ILog logger, IAnnotationLookup annotationLookup)
        {
            this.logger = logger;
            this.annotationLookup = annotationLookup;
        }

        /// <summary>
        /// Never drops the record. It always returns the same record, possibly with extra
        /// parameters.
        /// </summary>
        public Task<historyRecord?> PreCreateAsync(EntitySetState setState, historyRecord record, IEnumerable<GraphChange> changes, GraphObject entity)
        {
            var auxProps = annotationLookup.GetAuxHistoryProperties(entity.GetObjectType()!);
            if (auxProps is not null && auxProps.Any())
            {
                foreach (var auxProp in auxProps)
                {
                    // The property name is matched ignoring case. A missing change or a null new
                    // value falls back to the entity's stored value.
                    object? value = changes.FirstOrDefault(a => a.Property.Equals(auxProp, System.StringComparison.OrdinalIgnoreCase))?.NewValues;
                    value ??= entity.Get(auxProp);

                    string? auxPropValue = null;
                    // List values are joined item by item. For example, ["a", "b"] becomes "a; b".
                    if (value is IList list)
                    {
                        auxPropValue = string.Join("; ", list.OfType<object>()?.Select(a => a.ToString()));
                    }
                    else
                    {
                        auxPropValue = value?.ToString();
                    }

                    // Null or empty text is not written, so such a property leaves no parameter
                    // entry.
                    if (!string.IsNullOrEmpty(auxPropValue))
                    {
                        record.SetKeyValue("parameters", auxProp, auxPropValue);
                    }
                }
            }

            return Task.FromResult<historyRecord?>(record);
        }
    }
}
