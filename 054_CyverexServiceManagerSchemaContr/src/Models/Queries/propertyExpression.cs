using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using EnsureThat;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a query expression that applies to a single property and comparison value.
    /// </summary>
    public class propertyExpression : queryExpression
    {
        /// <summary>
        /// Sets the type name as a literal rather than through TypeNames, so it has to be kept in
        /// step with the class name by hand if either is renamed.
        /// </summary>
        public propertyExpression() : base()
        {
            objectType = "cyverex.graph.propertyExpression";
        }
        /// <summary>
        /// Specifies the name of the property to filter.
        /// </summary>
        public string property
        {
            // Values are kept in the member store under the property name, so renaming the
            // property changes the stored key and orphans existing data.
            get => this.GetMember<string>(nameof(property));
            set => this.SetMember(value, nameof(property));
        }
        /// <summary>
        /// Specifies the comparison operator to apply.
        /// </summary>
        public comparisonOperator @operator
        {
            get => this.GetMember<comparisonOperator>(nameof(@operator));
            set => this.SetMember(value, nameof(@operator));
        }
        /// <summary>
        /// Specifies the comparison value.
        /// </summary>
        public string value
        {
            // The comparison value is held as a string whatever the target property's type.
            get => this.GetMember<string>(nameof(value));
            set => this.SetMember(value, nameof(value));
        }
    }
}
