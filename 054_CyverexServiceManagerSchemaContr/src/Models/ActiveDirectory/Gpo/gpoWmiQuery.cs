using Cyverex.ServiceManager.Schema.Contracts.Extensions;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo
{
    /// <summary>
    /// The microsoft.ad.gpoWmiQuery resource type Windows Management Instrumentation (WMI) query.
    /// </summary>
    public class gpoWmiQuery : GraphObject
    {
        /// <summary>
        /// Derives from GraphObject directly rather than the policy setting base, so it lacks
        /// members those bases add.
        /// </summary>
        public gpoWmiQuery()
        {
            this.SetObjectType("microsoft.ad.gpoWmiQuery");
        }

        /// <summary>
        /// Gets or sets queryType.
        /// Represents the type of query.
        /// </summary>
        public string queryType
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets namespace.
        /// Represents the namespace for the query.
        /// </summary>
        public string @namespace
        {
            // The @ prefix is needed because namespace is a C# keyword; the member name stays
            // namespace.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        /// <summary>
        /// Gets or sets query.
        /// Represents the query used to get the configuration.
        /// </summary>
        public string query
        {
            // The query text is stored as given and is not parsed or validated here.
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
