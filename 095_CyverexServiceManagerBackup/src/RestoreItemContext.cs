/*
 * Holds the per-item outcome of a restore. It tracks flags for deletion, undeletion and creation,
 * and sets of restored, skipped and partially restored property names. Failures are kept either
 * per property or as general failures, and both kinds are deduplicated by message when added.
 */
namespace Cyverex.ServiceManager.Backup {
    using System.Collections.Generic;
    using System.Linq;
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;

    internal class RestoreItemContext {
        internal RestoreItemContext(RestoreReportItem restoreItem) {
            this.Item = restoreItem;
            this.FailedProps = new Dictionary<string, FailedProperty>();
            this.SkippedProps = new HashSet<string>();
            this.RestoredProps = new HashSet<string>();
            this.PartialProps = new HashSet<string>();
            this.GeneralFailures = new List<ErrorDetails>();
        }

        internal RestoreReportItem Item { get; private set; }

        internal bool IsDeleted { get; set; }

        internal bool IsUndeleted { get; set; }

        internal bool IsCreated { get; set; }

        /// <summary>
        /// Skipped properties and recorded failures do not count. Only a deletion, undeletion or
        /// creation, or at least one restored or partially restored property, makes the item
        /// affected.
        /// </summary>
        internal bool IsAffected => this.IsDeleted || this.IsUndeleted || this.IsCreated || this.RestoredProps.Any() || this.PartialProps.Any();

        internal HashSet<string> RestoredProps { get; set; }

        internal HashSet<string> SkippedProps { get; set; }

        internal HashSet<string> PartialProps { get; set; }

        internal List<ErrorDetails> GeneralFailures { get; set; }

        internal Dictionary<string, FailedProperty> FailedProps { get; }

        /// <summary>
        /// General failures come first, so when a property failure shares a message with a general
        /// one, DistinctBy keeps the general entry.
        /// </summary>
        internal IEnumerable<ErrorDetails> AllErrors => this.GeneralFailures.Concat(this.FailedProps.Values.SelectMany(item => item.Failures)).DistinctBy(item => item.Message);

        internal bool IsFailedProp(string property) {
            return this.FailedProps.ContainsKey(property);
        }

        internal bool AddPropertyFailure(string property, ErrorDetails details) {
            // The property entry is created even when the failure turns out to be a duplicate, so
            // IsFailedProp is true after the first call for that name.
            if (!this.FailedProps.TryGetValue(property, out FailedProperty failedProperty)) {
                failedProperty = new FailedProperty { Name = property };
                this.FailedProps.Add(property, failedProperty);
            }

            // Returns true only when the message is new for this property.
            if (!failedProperty.Failures.Any(item => item.Message == details.Message)) {
                failedProperty.Failures.Add(details);

                return true;
            }

            return false;
        }

        internal string AddGeneralFailure(ErrorDetails details) {
            if (!this.GeneralFailures.Any(item => item.Message == details.Message)) {
                this.GeneralFailures.Add(details);
            }

            // The message is returned whether or not the details were added.
            return details.Message;
        }

        internal class FailedProperty {
            internal string Name;

            internal List<ErrorDetails> Failures { get; set; } = new List<ErrorDetails>();
        }
    }
}
