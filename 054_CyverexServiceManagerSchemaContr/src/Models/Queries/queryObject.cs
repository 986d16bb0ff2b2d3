using EnsureThat;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a common base class between a saved query and a template query.
    /// </summary>
    public class queryObject : directoryObject
    {
        /// <summary>
        /// Gets or sets the object type of the query's target.
        /// </summary>
        [Required]
        [DefaultSet]
        public string targetType
        {
            // Required and default set, so every query names the object type it filters.
            get => this.GetMember<string>(nameof(targetType));
            set => this.SetMember(value, nameof(targetType));
        }
        /// <summary>
        /// Gets or sets the display name of the target's object type. Only used in advanced mode.
        /// </summary>
        [Computed]
        public string targetDisplayType
        {
            get => this.GetMember<string>(nameof(targetDisplayType));
            set => this.SetMember(value, nameof(targetDisplayType));
        }
        /// <summary>
        /// Gets or sets the custom filtering expression.
        /// </summary>
        [DefaultSet]
        public queryExpression expression
        {
            // The filter can come from this expression tree, the advanced filter string, the ANR
            // value or the common conditions.
            get => this.GetMember<queryExpression>(nameof(expression));
            set => this.SetMember(value, nameof(expression));
        }
        /// <summary>
        /// Gets or sets the advanced filtering value (lucene like).
        /// </summary>
        [DefaultSet]
        public string advancedFilter
        {
            get => this.GetMember<string>(nameof(advancedFilter));
            set => this.SetMember(value, nameof(advancedFilter));
        }
        /// <summary>
        /// Gets or sets the ANR filterting value.
        /// </summary>
        public string anrFilter
        {
            get => this.GetMember<string>(nameof(anrFilter));
            set => this.SetMember(value, nameof(anrFilter));
        }
        /// <summary>
        /// Gets or sets the common filters value.
        /// </summary>
        [DefaultSet]
        public commonConditions commonConditions
        {
            get => this.GetMember<commonConditions>(nameof(commonConditions));
            set => this.SetMember(value, nameof(commonConditions));
        }
        /// <summary>
        /// Gets or sets the computed effective filter value.
        /// </summary>
        [Computed]
        [DefaultSet]
        public string effectiveFilter
        {
            // Computed, so a value written by a client is not expected to be the source of the
            // filter.
            get => this.GetMember<string>(nameof(effectiveFilter));
            set => this.SetMember(value, nameof(effectiveFilter));
        }
        /// <summary>
        /// System-managed version counter; no increment happens in this class.
        /// </summary>
        [System]
        public int version
        {
            get => this.GetMember<int>(nameof(version));
            set => this.SetMember(value, nameof(version));
        }
        /// <summary>
        /// System-managed reference to a template query; nothing here checks that it exists.
        /// </summary>
        [System]
        public string templateId
        {
            get => this.GetMember<string>(nameof(templateId));
            set => this.SetMember(value, nameof(templateId));
        }
    }
}
