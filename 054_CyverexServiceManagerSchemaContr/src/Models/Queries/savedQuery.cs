/*
 * Defines a stored query on schema types by extending queryObject with result, sharing, ordering,
 * column and visibility settings. It also links the query to action configs, reporting jobs, alert
 * rules and the creating and modifying accounts. Every member except queryResults is kept through
 * GetMember and SetMember under its own name.
 */
using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a user's query on a Service Manager's schema types.
    /// </summary>
    public class savedQuery : queryObject, IShowInAdvancedViewOnlySupport
    {
        /// <summary>
        /// objectType is assigned after base() returns, so this value replaces any the base
        /// constructor may have set.
        /// </summary>
        public savedQuery() : base()
        {
            objectType = "cyverex.graph.savedQuery";
        }
        /// <summary>
        /// Gets or sets whether the saved query returns results when it is invoked.
        /// </summary>
        public bool supportResults
        {
            get => this.GetMember<bool>(nameof(supportResults));
            set => this.SetMember(value, nameof(supportResults));
        }
        /// <summary>
        /// Actions are stored only as actionConfig arrays; nothing in this class runs them.
        /// </summary>
        public actionConfig[] preExecutionActions
        {
            get => this.GetMember<actionConfig[]>(nameof(preExecutionActions));
            set => this.SetMember(value, nameof(preExecutionActions));
        }
        /// <summary>
        /// Kept in a separate member from preExecutionActions, under its own name.
        /// </summary>
        public actionConfig[] postExecutionActions
        {
            get => this.GetMember<actionConfig[]>(nameof(postExecutionActions));
            set => this.SetMember(value, nameof(postExecutionActions));
        }
        /// <summary>
        /// Gets or sets whether this saved query is visible on all management client.
        /// </summary>
        [DefaultSet]
        public bool shared
        {
            get => this.GetMember<bool>(nameof(shared));
            set => this.SetMember(value, nameof(shared));
        }
        /// <summary>
        /// Represents the temporary results computed from this query.
        /// </summary>
        [Computed]
        public entity[] queryResults { get; set; }
        public bool @default
        {
            get => this.GetMember<bool>(nameof(@default));
            set => this.SetMember(value, nameof(@default));
        }
        /// <summary>
        /// An array of property names kept as plain strings; they are not checked against
        /// targetType here.
        /// </summary>
        public string[] properties
        {
            get => this.GetMember<string[]>(nameof(properties));
            set => this.SetMember(value, nameof(properties));
        }
        /// <summary>
        /// orderBy holds the property name and orderDirection the direction, in two separate
        /// members.
        /// </summary>
        public string orderBy
        {
            get => this.GetMember<string>(nameof(orderBy));
            set => this.SetMember(value, nameof(orderBy));
        }
        public orderByDirection orderDirection
        {
            get => this.GetMember<orderByDirection>(nameof(orderDirection));
            set => this.SetMember(value, nameof(orderDirection));
        }
        /// <summary>
        /// Stored as a collectionSoftLink under the name "defaultTarget".
        /// </summary>
        public collectionSoftLink defaultTarget
        {
            get => this.GetMember<collectionSoftLink>(nameof(defaultTarget));
            set => this.SetMember(value, nameof(defaultTarget));
        }
        /// <summary>
        /// Reporting jobs are held as a reportingJob array on the query itself.
        /// </summary>
        public reportingJob[] reportingJobs
        {
            get => this.GetMember<reportingJob[]>(nameof(reportingJobs));
            set => this.SetMember(value, nameof(reportingJobs));
        }
        /// <summary>
        /// Alert rules are likewise held as an array on the query.
        /// </summary>
        public alertRule[] alertRules
        {
            get => this.GetMember<alertRule[]>(nameof(alertRules));
            set => this.SetMember(value, nameof(alertRules));
        }
        /// <summary>
        /// createdBy and modifiedBy are stored as account objects, not as identifiers.
        /// </summary>
        public account createdBy
        {
            get => this.GetMember<account>(nameof(createdBy));
            set => this.SetMember(value, nameof(createdBy));
        }
        public account modifiedBy
        {
            get => this.GetMember<account>(nameof(modifiedBy));
            set => this.SetMember(value, nameof(modifiedBy));
        }
        /// <summary>
        /// Gets or sets whether this saved query is visible on advanced mode only.
        /// </summary>
        public bool showInAdvancedViewOnly
        {
            get => this.GetMember<bool>(nameof(showInAdvancedViewOnly));
            set => this.SetMember(value, nameof(showInAdvancedViewOnly));
        }
    }
}
