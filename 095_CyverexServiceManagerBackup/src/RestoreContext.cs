namespace Cyverex.ServiceManager.Backup {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Backup.Contracts.Models;
    using Cyverex.ServiceManager.Backup.Extensions;
    using Cyverex.ServiceManager.Backup.Models;
    using Cyverex.ServiceManager.Common.Contracts.Exceptions;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Resources;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

    /// <summary>
    /// State of the restore of one requested item: the options and point in time it runs with, and
    /// what happened to every object it touched. A child context, made for linked objects, shares
    /// the report of its parent and is one level deeper.
    /// </summary>
    public class RestoreContext {
        private readonly RestoreReport report;

        internal RestoreContext(IJobActionContext actionContext, restoreOptions options, DateTime? pointInTime)
            : this(actionContext, options, pointInTime, new RestoreReport(), 0) {
        }

        private RestoreContext(IJobActionContext actionContext, restoreOptions options, DateTime? pointInTime, RestoreReport report, int depth) {
            this.ActionContext = actionContext;
            this.Options = options;
            this.PointInTime = pointInTime;
            this.report = report;
            this.Depth = depth;
            this.StartTime = DateTime.UtcNow;
        }

        internal IJobActionContext ActionContext { get; }

        internal restoreOptions Options { get; }

        /// <summary>
        /// The time the objects are rolled back to; null restores the last state.
        /// </summary>
        internal DateTime? PointInTime { get; set; }

        internal DateTime StartTime { get; }

        /// <summary>
        /// 0 for the requested item, one more for every level of linked objects.
        /// </summary>
        internal int Depth { get; }

        internal historyRecord PrimaryRecord { get; set; }

        /// <summary>
        /// The requested item may be undeleted and recreated; linked objects only as the options
        /// allow, and only down to the configured link depth.
        /// </summary>
        internal LiveAccessFlags AllowedAccessFlags {
            get {
                if (this.Depth == 0) {
                    return LiveAccessFlags.Default;
                }

                if (this.Options?.undeleteLinkedObjects != true || this.Depth > this.Options.undeleteLinkDepth) {
                    return LiveAccessFlags.ExistingObject;
                }

                return this.Options.createHardDeletedObjects ? LiveAccessFlags.Default : LiveAccessFlags.UndeleteAllowed;
            }
        }

        internal IEnumerable<RestoreItemContext> RestoredItems => this.report.Items.Values.Where(item => item.IsAffected);

        internal IEnumerable<ErrorDetails> AllErrors => this.report.GeneralFailures.Concat(this.report.Items.Values.SelectMany(item => item.AllErrors)).DistinctBy(item => item.Message);

        internal restoreStatus Status {
            get {
                var failed = this.report.GeneralFailures.Any() || this.report.Items.Values.Any(item => item.FailedProps.Any() || item.GeneralFailures.Any());
                var affected = this.report.Items.Values.Any(item => item.IsAffected);

                if (failed) {
                    return affected ? restoreStatus.partiallyRestored : restoreStatus.failed;
                }

                return affected ? restoreStatus.restored : restoreStatus.nothingRestored;
            }
        }

        /// <summary>
        /// A child restores a linked object into the same report; options left null are the
        /// parent's.
        /// </summary>
        internal RestoreContext CreateChild(restoreOptions options = null) {
            return new RestoreContext(this.ActionContext, options ?? this.Options, this.PointInTime, this.report, this.Depth + 1) {
                PrimaryRecord = this.PrimaryRecord
            };
        }

        internal void AddProcessedRecord(string recordId) {
            this.report.ProcessedRecords.Add(recordId);
        }

        internal bool IsProcessedRecord(string recordId) {
            return this.report.ProcessedRecords.Contains(recordId);
        }

        /// <summary>
        /// The version of a stored object to restore: the point in time when one is set, else the
        /// time of the stored version itself.
        /// </summary>
        internal DateTime GetRollbackTime(GraphObject storedEntity) {
            return this.PointInTime ?? storedEntity.GetSnapshotDateTime();
        }

        internal IEnumerable<RestoreReportItem> GetRestoredItems(Func<RestoreReportItem, bool> predicate) {
            return this.RestoredItems.Select(item => item.Item).Where(predicate);
        }

        internal statsCounter[] GetCounters() {
            var items = this.report.Items.Values.ToArray();
            return new statsCounter[] {
                new integerStatsCounter { name = CounterName.RestoredItems, value = items.Count(item => item.IsAffected && !item.FailedProps.Any() && !item.GeneralFailures.Any()) },
                new integerStatsCounter { name = CounterName.PartiallyRestoredItems, value = items.Count(item => item.IsAffected && (item.FailedProps.Any() || item.GeneralFailures.Any())) },
                new integerStatsCounter { name = CounterName.FailedRestoreItems, value = items.Count(item => !item.IsAffected && (item.FailedProps.Any() || item.GeneralFailures.Any())) },
                new integerStatsCounter { name = CounterName.Undeleted, value = items.Count(item => item.IsUndeleted) },
                new integerStatsCounter { name = CounterName.Created, value = items.Count(item => item.IsCreated) },
                new integerStatsCounter { name = CounterName.Deleted, value = items.Count(item => item.IsDeleted) },
                new integerStatsCounter { name = CounterName.Skipped, value = items.Count(item => !item.IsAffected && item.SkippedProps.Any()) },
            };
        }

        internal Task ReportMessageAsync(string messageTemplate, params object[] args) {
            return this.ActionContext.Messages.ReportAsync(messageTemplate, args);
        }

        internal Task ReportWarningAsync(string messageTemplate, params object[] args) {
            return this.ActionContext.Messages.ReportWarningAsync(messageTemplate, args);
        }

        /// <summary>
        /// A warning about one object; the names of the properties it concerns may follow.
        /// </summary>
        internal Task ReportWarningAsync(RestoreReportItem reportItem, string message, params string[] props) {
            this.GetItem(reportItem);
            return this.ActionContext.Messages.ReportWarningAsync(message);
        }

        internal Task ReportCreatedAsync(RestoreReportItem reportItem) {
            this.GetItem(reportItem).IsCreated = true;
            return Task.CompletedTask;
        }

        internal Task ReportDeletedAsync(RestoreReportItem reportItem) {
            this.GetItem(reportItem).IsDeleted = true;
            return Task.CompletedTask;
        }

        internal Task ReportUndedeletedAsync(RestoreReportItem reportItem) {
            this.GetItem(reportItem).IsUndeleted = true;
            return Task.CompletedTask;
        }

        internal async Task ReportSucceedPropsAsync(RestoreReportItem reportItem, IEnumerable<string> props) {
            var item = this.GetItem(reportItem);
            var names = props?.Where(prop => !item.IsFailedProp(prop)).ToArray() ?? Array.Empty<string>();
            if (names.Length == 0) {
                return;
            }

            item.RestoredProps.UnionWith(names);
            await this.ActionContext.Messages.ReportAsync(Messages.Restore_SuccessProps, reportItem.Name, string.Join(", ", names));
        }

        internal async Task ReportPartialPropsAsync(RestoreReportItem reportItem, IEnumerable<string> props) {
            var names = props?.ToArray() ?? Array.Empty<string>();
            if (names.Length == 0) {
                return;
            }

            this.GetItem(reportItem).PartialProps.UnionWith(names);
            await this.ActionContext.Messages.ReportWarningAsync(Messages.Restore_PartialProps, reportItem.Name, string.Join(", ", names));
        }

        internal async Task ReportSkippedPropsAsync(RestoreReportItem reportItem, IEnumerable<string> props, string message, severity severity) {
            var names = props?.ToArray() ?? Array.Empty<string>();
            if (names.Length == 0) {
                return;
            }

            this.GetItem(reportItem).SkippedProps.UnionWith(names);
            await this.ActionContext.Messages.ReportAsync(message, severity);
        }

        internal async Task ReportSystemPropsAsync(RestoreReportItem reportItem, IEnumerable<string> props) {
            var names = props?.ToArray() ?? Array.Empty<string>();
            if (names.Length == 0) {
                return;
            }

            this.GetItem(reportItem).SkippedProps.UnionWith(names);
            await this.ActionContext.Messages.ReportAsync(Messages.Restore_IgnoreProps, reportItem.Name, string.Join(", ", names));
        }

        internal async Task ReportUnsupportedPropsAsync(RestoreReportItem reportItem, IEnumerable<string> props) {
            var names = props?.ToArray() ?? Array.Empty<string>();
            if (names.Length == 0) {
                return;
            }

            this.GetItem(reportItem).SkippedProps.UnionWith(names);
            await this.ActionContext.Messages.ReportWarningAsync(Messages.Restore_IgnoreNotSupportedProps, reportItem.Name, string.Join(", ", names));
        }

        /// <summary>
        /// The message goes to the job log only when it is new for the property; with
        /// isRestoreFailure false the property is reported without being counted as a failure.
        /// </summary>
        internal async Task ReportFailedPropAsync(RestoreReportItem reportItem, string prop, Exception ex, bool isRestoreFailure) {
            var item = this.GetItem(reportItem);
            var details = ex.CreateErrorDetails();
            if (isRestoreFailure) {
                if (item.AddPropertyFailure(prop, details)) {
                    await this.ActionContext.Messages.ReportErrorAsync(Messages.Restore_FailedProp, reportItem.Name, prop, details.Message);
                }
            }
            else {
                item.SkippedProps.Add(prop);
                await this.ActionContext.Messages.ReportWarningAsync(Messages.Restore_FailedProp, reportItem.Name, prop, details.Message);
            }
        }

        internal async Task ReportFailedPropsAsync(RestoreReportItem reportItem, IEnumerable<string> props, Exception ex) {
            var item = this.GetItem(reportItem);
            var details = ex.CreateErrorDetails();
            var names = props?.Where(prop => item.AddPropertyFailure(prop, details)).ToArray() ?? Array.Empty<string>();
            if (names.Length > 0) {
                await this.ActionContext.Messages.ReportErrorAsync(Messages.Restore_FailedProperties, reportItem.Name, string.Join(", ", names), details.Message);
            }
        }

        internal async Task ReportSucceedLinkAsync(string linkProperty, RestoreReportItem reportItem, string linkedName = null, bool added = false) {
            this.GetItem(reportItem).RestoredProps.Add(linkProperty);
            if (linkedName == null) {
                await this.ActionContext.Messages.ReportAsync(added ? Messages.Restore_SuccessLinkAdd : Messages.Restore_SuccessLinkRemove, reportItem.Name, linkProperty);
            }
            else {
                await this.ActionContext.Messages.ReportAsync(added ? Messages.Restore_SuccessLinkAddName : Messages.Restore_SuccessLinkRemoveName, reportItem.Name, linkProperty, linkedName);
            }
        }

        internal async Task ReportSkippedLinkAsync(string linkProperty, RestoreReportItem reportItem, string linkedName, bool added = false) {
            this.GetItem(reportItem).SkippedProps.Add(linkProperty);
            await this.ActionContext.Messages.ReportWarningAsync(Messages.Restore_IgnoreProps, reportItem.Name, $"{linkProperty} ({linkedName})");
        }

        internal async Task ReportFailedLinkAsync(string linkProperty, RestoreReportItem reportItem, Exception ex, string linkedName = null, bool added = false) {
            var details = ex.CreateErrorDetails();
            if (this.GetItem(reportItem).AddPropertyFailure(linkProperty, details)) {
                await this.ActionContext.Messages.ReportErrorAsync(added ? Messages.Restore_FailedLinkAddName : Messages.Restore_FailedLinkRemoveName, reportItem.Name, linkProperty, linkedName, details.Message);
            }
        }

        internal async Task ReportFailureAsync(RestoreReportItem reportItem, Exception ex) {
            var message = this.GetItem(reportItem).AddGeneralFailure(ex.CreateErrorDetails());
            await this.ActionContext.Messages.ReportErrorAsync("{0}: {1}", reportItem.Name, message);
        }

        internal async Task ReportErrorAsync(RestoreReportItem reportItem, string message, Exception ex) {
            var details = ex.CreateErrorDetails();
            this.GetItem(reportItem).AddGeneralFailure(new ErrorDetails { Code = details.Code, Message = message });
            await this.ActionContext.Messages.ReportErrorAsync("{0}", message);
        }

        internal Task ReportErrorAsync(RestoreReportItem reportItem, Exception ex, string messageTemplate, params object[] args) {
            return this.ReportErrorAsync(reportItem, string.Format(messageTemplate, args), ex);
        }

        /// <summary>
        /// A failure of the whole item rather than of one of the objects it touched.
        /// </summary>
        internal Task ReportGeneralFailureAsync(Exception ex) {
            var details = ex.CreateErrorDetails();
            if (!this.report.GeneralFailures.Any(item => item.Message == details.Message)) {
                this.report.GeneralFailures.Add(details);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Objects are told apart by path, then type and name, so the same object reported from
        /// several handlers has one entry.
        /// </summary>
        private RestoreItemContext GetItem(RestoreReportItem reportItem) {
            var key = $"{reportItem.Path}|{reportItem.Type}|{reportItem.Name}";
            if (!this.report.Items.TryGetValue(key, out var item)) {
                item = new RestoreItemContext(reportItem);
                this.report.Items.Add(key, item);
            }

            return item;
        }

        /// <summary>
        /// What a context and its children found, in the order the objects were first reported.
        /// </summary>
        private sealed class RestoreReport {
            internal Dictionary<string, RestoreItemContext> Items { get; } = new Dictionary<string, RestoreItemContext>();

            internal List<ErrorDetails> GeneralFailures { get; } = new List<ErrorDetails>();

            internal HashSet<string> ProcessedRecords { get; } = new HashSet<string>();
        }
    }
}
