/*
 * Abstract model base deriving from GraphObject whose properties keep no backing fields and read
 * and write through the inherited GetMember and SetMember calls. Attributes such as System,
 * Computed, Key and HideColumn tag them. Derived models inherit these identity, location, deletion
 * and history properties, and the copy constructor hands its source to the base.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public abstract class entity : GraphObject
    {
        public entity() : base()
        {
        }

        /// <summary>
        /// The source, possibly null, goes to the GraphObject constructor unchanged, and no members
        /// are copied here.
        /// </summary>
        public entity(entity? source) : base(source)
        {
        }

        /// <summary>
        /// This is the only property marked Key and LookupKey, and one of two Required properties
        /// alongside persistentId.
        /// </summary>
        [Required]
        [System]
        [DefaultSet]
        [Key]
        [LookupKey]
        [Generated(Option = GeneratedOption.Auto | GeneratedOption.Insert)]
        [Attributes.DisplayName("Identifier")]
        public string? id { get => GetMember<string>(); set => SetMember(value); }

        /// <summary>
        /// This property is Computed, like displayType, originalObjectPath, managedSystemId,
        /// lastState and managedSystem.
        /// </summary>
        [System]
        [Computed]
        [DefaultSet]
        [HideColumn]
        public string? objectPath { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [HideColumn]
        public string? objectType { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [Computed]
        [HideColumn]
        public string? displayType { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [HideColumn]
        public bool builtIn { get => GetMember<bool>(); set => SetMember(value); }

        /// <summary>
        /// The getter reads GetMember&lt;long&gt;, a non-nullable long, so it returns a number
        /// rather than null.
        /// </summary>
        [Required]
        [System]
        [DefaultSet]
        [Generated(Option = GeneratedOption.Auto | GeneratedOption.Insert)]
        [DisplayName("Persistent ID")]
        [HideColumn]
        public long? persistentId { get => GetMember<long>(); set => SetMember(value); }

        [System]
        [HideColumn]
        public string? originalId { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [Computed]
        [HideColumn]
        public string? originalObjectPath { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [DefaultSet]
        [AnrSet]
        [HideColumn]
        public string? objectName { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [Computed]
        [DisplayName("Managed System Identifier")]
        [HideColumn]
        public string? managedSystemId { get => GetMember<string>(); set => SetMember(value); }

        [System]
        [HideColumn]
        public DateTime? snapshotDateTime { get => GetMember<DateTime>(); set => SetMember(value); }

        /// <summary>
        /// This is read as DateTime?, unlike snapshotDateTime's DateTime, so this getter can return
        /// null.
        /// </summary>
        [System]
        [HideColumn]
        public DateTime? deletedDateTime { get => GetMember<DateTime?>(); set => SetMember(value); }

        [System]
        [HideColumn]
        public bool hardDeleted { get => GetMember<bool>(); set => SetMember(value); }

        [System]
        [HideColumn]
        public bool systemEntity { get => GetMember<bool>(); set => SetMember(value); }

        [System]
        [HideColumn]
        public objectLocation[]? objectLocations
        { get => GetMember<objectLocation[]>(); set => SetMember(value); }

        /// <summary>
        /// This is the only property here without the System attribute.
        /// </summary>
        [DisplayName("Change History")]
        public historyRecord[]? versionHistory
        { get => GetMember<historyRecord[]>(); set => SetMember(value); }

        /// <summary>
        /// It is typed as the abstract entity, so it holds an instance of any derived model.
        /// </summary>
        [System]
        [Computed]
        [DisplayName("Last Known State")]
        public entity? lastState { get => GetMember<entity>(); set => SetMember(value); }

        [System]
        [Computed]
        [DisplayName("Managed System")]
        public managedLiveSystem? managedSystem { get => GetMember<managedLiveSystem>(); set => SetMember(value); }
    }
}
