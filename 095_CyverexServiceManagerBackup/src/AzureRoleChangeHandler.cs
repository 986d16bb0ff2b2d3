/*
 * Turns changes to role definition objects into backup change records, giving each role assignment
 * its own record. Creation and modification share one path. After an empty check, the object-level
 * change type is worked out from any deletedDateTime change. ProcessRoleChanges then separates the
 * eligible and active assignment list changes from the rest. Each assignment list change is split
 * per assignment key into single-change records. The remaining property changes go into one
 * record, placed before the assignment records on creation or undeletion and after them otherwise.
 */
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System.Linq;
using MoreLinq;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Backup
{
    internal sealed class AzureRoleChangeHandler : DefaultChangeHandler
    {
        public AzureRoleChangeHandler(log4net.ILog logger, Contracts.IEntityAdapter entityAdapter, Schema.Contracts.IAnnotationLookup annotationLookup) : base(logger, entityAdapter, annotationLookup)
        {
        }

        /// <summary>
        /// Returns true only for creations and structural updates of objects of type
        /// unifiedRoleDefinition, and false for any other change kind or object type.
        /// </summary>
        public override System.Threading.Tasks.Task<bool> IsResponsibleAsync(Models.PropChangeKind changeKind, System.Collections.Generic.IEnumerable<string> properties, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState)
        {
            return System.Threading.Tasks.Task.FromResult((changeKind == Models.PropChangeKind.Creation || changeKind == Models.PropChangeKind.StructuralUpdate) && entity.IsObjectType("microsoft.graph.unifiedRoleDefinition"));
        }

        public override System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.RecordPropChange>> ProcessModificationAsync(System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState, string correlationId)
        {
            if (System.Linq.Enumerable.Any(changes) == false)
            {
                return System.Threading.Tasks.Task.FromResult(System.Linq.Enumerable.Empty<Models.RecordPropChange>());
            }

            // Starts from modified, but a deletedDateTime change among the changes turns this into
            // deleted or undeleted.
            var changeType = GetObjectChangeType(changes, Schema.Contracts.Models.objectChangeType.modified);

            return System.Threading.Tasks.Task.FromResult(ProcessRoleChanges(changeType, changes, entity, setState, correlationId));
        }

        public override System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<Models.RecordPropChange>> ProcessCreationAsync(System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState, string correlationId)
        {
            if (System.Linq.Enumerable.Any(changes) == false)
            {
                return System.Threading.Tasks.Task.FromResult(System.Linq.Enumerable.Empty<Models.RecordPropChange>());
            }

            // A deletedDateTime change overrides created here too: a new object whose
            // deletedDateTime has a new value is recorded as deleted.
            var changeType = GetObjectChangeType(changes, Schema.Contracts.Models.objectChangeType.created);

            return System.Threading.Tasks.Task.FromResult(ProcessRoleChanges(changeType, changes, entity, setState, correlationId));
        }

        /// <summary>
        /// Splits one collection change into one change per assignment key, so each added, removed
        /// or edited assignment is recorded on its own. Example: new values with ids a and b and
        /// old values with ids b and c give three changes: a with only new values, b with both, and
        /// c with only old values.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> SplitAssignments(Contracts.Models.GraphChange assignmentChange)
        {
            // Builds "name:value" for one property; a soft link value is written as its id and
            // link type joined by an underscore, so links with the same id but a different type
            // get different keys.
            static string GetDictintKeyValue(Schema.Contracts.Models.GraphObject assignment, string name)
            {
                var value = assignment.Get(name);

                if (value is Schema.Contracts.Models.softLink softLink)
                {
                    value = softLink.id + "_" + softLink.linkType;
                }

                return $"{name}:{value}";
            }

            // The grouping key is built from the id property alone, so items that share an id fall
            // into one group.
            static string DictinctAssignment(Schema.Contracts.Models.GraphObject assignment)
            {
                var sb = new System.Text.StringBuilder();

                sb.Append(GetDictintKeyValue(assignment, "id"));

                return sb.ToString();
            }

            // A null input, or a null from the collection conversion, gives an empty dictionary so
            // the key union below still works; keys compare ignoring case, and items sharing a key
            // end up in one array.
            static System.Collections.Generic.IDictionary<string, Schema.Contracts.Models.GraphObject[]> GroupAssignments(object changedValue)
            {
                return changedValue
                    ?.AsGraphCollection()
                    ?.GroupBy(DictinctAssignment, System.StringComparer.OrdinalIgnoreCase)
                    ?.ToDictionary(a => a.Key, a => a.ToArray(), System.StringComparer.OrdinalIgnoreCase)
                    ?? (System.Collections.Generic.IDictionary<string, Schema.Contracts.Models.GraphObject[]>)System.Collections.Immutable.ImmutableDictionary<string, Schema.Contracts.Models.GraphObject[]>.Empty;
            }

            var added = GroupAssignments(assignmentChange.NewValues);
            var removed = GroupAssignments(assignmentChange.OldValues);

            return added.Keys
                .Concat(removed.Keys)
                .Distinct()
                .Select(key =>
                {
                    // A key found on only one side leaves the other side null, which marks a pure
                    // addition or a pure removal.
                    added.TryGetValue(key, out var addedAssignment);
                    removed.TryGetValue(key, out var removedAssignment);

                    return new Contracts.Models.GraphChange
                    {
                        Property = assignmentChange.Property,
                        CollectionItem = assignmentChange.CollectionItem,
                        NewValues = addedAssignment,
                        OldValues = removedAssignment,
                    };
                })
                .ToArray();
        }

        private System.Collections.Generic.IEnumerable<Models.RecordPropChange> ProcessRoleChanges(Schema.Contracts.Models.objectChangeType changeType, System.Collections.Generic.IEnumerable<Contracts.Models.GraphChange> changes, Schema.Contracts.Models.GraphObject entity, Cache.EntitySetState setState, string correlationId)
        {
            var result = new System.Collections.Generic.List<Models.RecordPropChange>();

            // Only the first change for each assignment list property is taken; property names are
            // compared with IsNameEqual.
            var eligibleChange = changes.FirstOrDefault(cp => Schema.Contracts.Constants.PropName.IsNameEqual(cp.Property, "va_eligibleAssignmentsList"));
            var activeChange = changes.FirstOrDefault(cp => Schema.Contracts.Constants.PropName.IsNameEqual(cp.Property, "va_activeAssignmentsList"));

            // Everything except the two picked list changes goes into the single object-level
            // record.
            var otherChanges = changes.Where(cp => eligibleChange != cp && activeChange != cp).ToArray();

            void EnqueueRoleAssignmentsChange(Contracts.Models.GraphChange change)
            {
                if (change == null)
                {
                    return;
                }

                // Assignment records always use the modified type and carry no change time, source
                // id or correlation id, so their time falls back to the set state's last seen
                // time.
                SplitAssignments(change)
                      .ForEach(a => result.Add(AllocateDefaultChange(Schema.Contracts.Models.objectChangeType.modified, new[] { a }, entity, setState, default, default, default)));
            }

            // Eligible assignment records are added before active ones, and that order is kept in
            // the result.
            EnqueueRoleAssignmentsChange(eligibleChange);
            EnqueueRoleAssignmentsChange(activeChange);

            // When only the assignment lists changed, no object-level record is produced.
            if (otherChanges.Any())
            {
                var defaultChange = AllocateDefaultChange(changeType, otherChanges, entity, setState, default, default, correlationId);
                // On creation or undeletion the object-level record goes to the front, ahead of
                // its assignment records; for modified or deleted it goes last.
                if (changeType == Schema.Contracts.Models.objectChangeType.created || changeType == Schema.Contracts.Models.objectChangeType.undeleted)
                {
                    result.Insert(0, defaultChange);
                }
                else
                {
                    result.Add(defaultChange);
                }
            }

            return result;
        }
    }
}
