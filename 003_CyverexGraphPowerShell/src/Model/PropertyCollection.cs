/*
 * Stores the properties of a Graph resource as named lists of values and exposes them through
 * typed wrapper classes. PropertyCollection maps each name, case-insensitively by default, to a
 * PropertyValueCollection. Its indexer creates an empty list on first access, so Get, Set,
 * GetCollection and SetCollection always find an entry, while the Get*Value helpers only look up
 * and return null. A PropertyValueCollection treats its last item as the single value and its
 * whole list as the multi value, handed out as a typed array whose element type comes from the
 * first item, from Resource, or from a stored TargetObjectType. The Resource subclasses map each
 * property to the entry of the same name through CGraphProperties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;

using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Utils;
namespace Cyverex.Graph.PowerShell.Model
{
    /// <summary>
    /// The indexer returns the stored PropertyValueCollection itself, so changes made through it
    /// show up in later reads of the same name.
    /// </summary>
    public sealed class PropertyCollection
    {
        /// <summary>
        /// Names that differ only by case share one entry by default, so "Id" and "id" read and
        /// write the same values.
        /// </summary>
        public PropertyCollection() : this(StringComparer.OrdinalIgnoreCase) { }

        public PropertyCollection(IEqualityComparer<string> comparer)
        {
            ExceptionHelper.CheckArgumentNotNull(comparer, nameof(comparer));
            _properties = new Dictionary<string, PropertyValueCollection>(comparer);
        }

        /// <summary>
        /// Includes names that were only read through the indexer and so hold an empty list.
        /// </summary>
        public IEnumerable<string> Keys => _properties.Keys;

        /// <summary>
        /// Returns true for a name created by an earlier indexer read even when no value was ever
        /// set.
        /// </summary>
        public bool ContainsKey(string key) => _properties.ContainsKey(key);

        public PropertyValueCollection this[string name]
        {
            get
            {
                // Interns the name through StringPool.Default, and the interned string is what
                // gets stored as the key.
                name = StringPool.Default.Intern(name);
                // A missing name gets a new empty list that is stored before it is returned, so
                // merely reading a property adds it to Keys.
                if (!_properties.TryGetValue(name, out PropertyValueCollection properties) || properties == null)
                {
                    _properties.Add(name, properties = new PropertyValueCollection());
                }
                return properties;
            }
        }

        /// <summary>
        /// Casts the last stored value to T; an unset name yields null, which casts to reference or
        /// nullable types such as string or Guid?, while a stored value of another type throws
        /// InvalidCastException.
        /// </summary>
        public T Get<T>(string name) => (T)this[name].SingleValue;

        /// <summary>
        /// Example: GetCollection&lt;string[]&gt;("TargetTypes") on an unset name sets
        /// TargetObjectType to string, so MultiValue builds an empty string[] and the cast
        /// succeeds; without that hint it would build object[] and the cast to string[] would fail.
        /// </summary>
        public T GetCollection<T>(string name) where T : IEnumerable
        {
            var values = this[name];
            // The hint matters only while the list is empty, because once it has items MultiValue
            // takes the element type from the first item.
            if (values.Count == 0)
            {
                values.TargetObjectType = GetItemType(typeof(T));
            }
            return (T)values.MultiValue;
        }

        /// <summary>
        /// Arrays give their element type, one-argument generics such as IEnumerable&lt;Guid&gt;
        /// give that argument, and anything else falls back to object.
        /// </summary>
        private static Type GetItemType(Type collectionType)
        {
            if (collectionType.IsArray)
            {
                return collectionType.GetElementType();
            }
            if (collectionType.IsGenericType && collectionType.GetGenericArguments().Length == 1)
            {
                return collectionType.GetGenericArguments()[0];
            }
            return typeof(object);
        }

        /// <summary>
        /// Replaces the last value of the name or adds the first one; SingleValue rejects null, so
        /// a property cannot be cleared this way.
        /// </summary>
        public void Set<T>(string name, T value) => this[name].SingleValue = value;

        /// <summary>
        /// Discards every earlier value of the name and copies in the items of value, in order.
        /// </summary>
        public void SetCollection<T>(string name, T value) where T : IEnumerable => this[name].MultiValue = value;

        /// <summary>
        /// Unlike the indexer, these lookups never create an entry; a missing name, an empty list
        /// or a last value of another type all give null.
        /// </summary>
        public string GetStringValue(string name)
        {
            _properties.TryGetValue(name, out PropertyValueCollection value);
            if (value != null)
            {
                return value.SingleValue as string;
            }
            return default;
        }

        public DateTime? GetDateTimeValue(string name)
        {
            _properties.TryGetValue(name, out PropertyValueCollection value);
            // Only a boxed DateTime matches; a date stored as a string is not parsed and gives
            // null.
            if (value != null && value.SingleValue is DateTime dateTime)
            {
                return dateTime;
            }
            return default;
        }

        public DateTimeOffset? GetDateTimeOffsetValue(string name)
        {
            _properties.TryGetValue(name, out PropertyValueCollection value);
            // A DateTime value does not match here, only a DateTimeOffset.
            if (value != null && value.SingleValue is DateTimeOffset dateTimeOffset)
            {
                return dateTimeOffset;
            }
            return default;
        }


        public bool? GetBoolValue(string name)
        {
            _properties.TryGetValue(name, out PropertyValueCollection value);
            if (value != null && value.SingleValue is bool b)
            {
                return b;
            }
            return default;
        }

        /// <summary>
        /// Keyed with the comparer given to the constructor; no member of this class removes an
        /// entry.
        /// </summary>
        private readonly Dictionary<string, PropertyValueCollection> _properties;
    }

    /// <summary>
    /// Keeps one property's values in the CollectionBase inner list and writes through InnerList,
    /// which bypasses the CollectionBase On* hooks.
    /// </summary>
    public sealed class PropertyValueCollection : CollectionBase
    {
        /// <summary>
        /// Appends without the null check that SingleValue, MultiValue and the index setter
        /// perform.
        /// </summary>
        public void Add(object value) => InnerList.Add(value);

        /// <summary>
        /// Appends rather than replaces; SetValueInternal decides whether value is merged, wrapped,
        /// flattened or kept whole.
        /// </summary>
        public void SetValue(object value) => SetValueInternal(value);

        /// <summary>
        /// A null enumerable is rejected, but null items inside it are appended.
        /// </summary>
        public void AddRange(IEnumerable value)
        {
            ExceptionHelper.CheckArgumentNotNull(value, nameof(value));

            foreach (var item in value)
            {
                InnerList.Add(item);
            }
        }

        /// <summary>
        /// Element type hint, read by MultiValue only while the list is empty.
        /// </summary>
        public Type TargetObjectType { get; set; }

        /// <summary>
        /// Example: with items ["a", "b"], reading gives "b", and setting "c" leaves ["a", "c"];
        /// earlier items are kept, and an empty list gets its first item.
        /// </summary>
        public object SingleValue
        {
            get
            {
                if (List.Count > 0)
                {
                    return InnerList[List.Count - 1];
                }
                return null;
            }
            set
            {
                ExceptionHelper.CheckArgumentNotNull(value, nameof(value));

                if (List.Count == 0)
                {
                    Add(value);
                }
                else
                {
                    InnerList[List.Count - 1] = value;
                }
            }
        }

        public IEnumerable MultiValue
        {
            get
            {
                // Each read builds a new array, so changing its elements does not change the list;
                // two Resource subclass items yield a Resource[], string items a string[].
                var array = Array.CreateInstance(GetTargetType(), InnerList.Count);
                InnerList.CopyTo(array, 0);
                return array;
            }
            // Rejects a null enumerable but keeps null items, and clears the list first so only
            // the new items remain.
            set
            {
                ExceptionHelper.CheckArgumentNotNull(value, nameof(value));

                InnerList.Clear();
                foreach (var item in value)
                {
                    InnerList.Add(item);
                }
            }
        }

        /// <summary>
        /// Always an object[] whatever the item types; with no items it returns the shared
        /// Array.Empty instance rather than a fresh array.
        /// </summary>
        public object[] AsObjectArray
        {
            get
            {
                int count = InnerList.Count;
                if (count == 0)
                {
                    return Array.Empty<object>();
                }

                object[] objectValue = new object[count];
                InnerList.CopyTo(objectValue, 0);
                return objectValue;
            }
        }

        /// <summary>
        /// Reads and replaces by position; the setter rejects null, and an index outside the list
        /// fails in the inner ArrayList.
        /// </summary>
        public object this[int index]
        {
            get => InnerList[index];
            set
            {
                ExceptionHelper.CheckArgumentNotNull(value, nameof(value));
                InnerList[index] = value;
            }
        }

        /// <summary>
        /// Chooses storage by runtime type, checked in order: another PropertyValueCollection is
        /// merged item by item, a string-keyed generic dictionary becomes one PSObject, any other
        /// IDictionary is kept as one item, other enumerables are flattened, and everything else is
        /// kept as one item.
        /// </summary>
        private void SetValueInternal(object value)
        {
            if (value is PropertyValueCollection propertyValues)
            {
                // Merging a collection into itself is refused, since it would enumerate its own
                // list while adding to it.
                if (this == value)
                {
                    throw new InvalidOperationException();
                }

                foreach (var item in propertyValues)
                {
                    InnerList.Add(item);
                }
            }
            else
            {
                // Tested before IDictionary, so string-keyed generic dictionaries become a
                // PSObject with one note property per entry instead of being stored as they are.
                if (typeof(IDictionary<string, object>).IsAssignableFrom(value.GetType()))
                {
                    var newValue = new PSObject();
                    foreach (var prop in value as IDictionary<string, object>)
                    {
                        newValue.Members.Add(new PSNoteProperty(prop.Key, prop.Value));
                    }
                    Add(newValue);
                    TargetObjectType = typeof(PSObject);
                }
                else if (typeof(IDictionary).IsAssignableFrom(value.GetType()))
                {
                    Add(value);
                    TargetObjectType = value.GetType();
                }
                else if (typeof(string) != value.GetType() && typeof(IEnumerable).IsAssignableFrom(value.GetType()) && !typeof(IEnumerable<byte>).IsAssignableFrom(value.GetType()))
                {
                    // Strings and byte sequences were excluded above so text and binary data stay
                    // whole; a List<int> holding 1 and 2, by contrast, becomes two items.
                    var list = new List<object>();
                    foreach (var item in value as IEnumerable)
                    {
                        list.Add(item);
                    }
                    AddRange(list);
                    // GetElementType returns the element type only for arrays; for other
                    // enumerables such as List<T> it returns null, leaving no hint.
                    TargetObjectType = value.GetType().GetElementType();
                }
                else
                {
                    InnerList.Add(value);
                }
            }
        }

        /// <summary>
        /// The first item decides the element type, and any Resource subclass is widened to
        /// Resource so resources of different subclasses can share one Resource[].
        /// </summary>
        private Type GetTargetType()
        {
            if (InnerList.Count < 1)
            {
                return TargetObjectType ?? typeof(object);
            }

            Type firstType = InnerList[0].GetType();
            if (typeof(Resource).IsAssignableFrom(firstType))
            {
                return typeof(Resource);
            }
            return InnerList[0].GetType();
        }
    }

    // github.com/microsoftgraph/microsoft-graph-communications-samples/blob/master/Samples_vNext/Schemas_Programming/PowerShell/SchemaExtensions/Create-SchemaExtension.ps1
    // microsoft.graph.schemaExtension
    public sealed class SchemaExtension : Resource
    {
        /// <summary>
        /// Each property here reads and writes the CGraphProperties entry named after it.
        /// </summary>
        public string Id
        {
            get { return CGraphProperties.Get<string>("Id"); }
            set { CGraphProperties.Set("Id", value); }
        }

        public string Description
        {
            get { return CGraphProperties.Get<string>("Description"); }
            set { CGraphProperties.Set("Description", value); }
        }

        /// <summary>
        /// Stored and read as a collection through GetCollection and SetCollection, not as one
        /// value.
        /// </summary>
        public string[] TargetTypes
        {
            get { return CGraphProperties.GetCollection<string[]>("TargetTypes"); }
            set { CGraphProperties.SetCollection("TargetTypes", value); }
        }

        public string Status
        {
            get { return CGraphProperties.Get<string>("Status"); }
            set { CGraphProperties.Set("Status", value); }
        }

        public string Owner
        {
            get { return CGraphProperties.Get<string>("Owner"); }
            set { CGraphProperties.Set("Owner", value); }
        }

        /// <summary>
        /// Typed as Resource[], matching the widening of Resource subclasses to Resource when a
        /// collection is read back.
        /// </summary>
        public Resource[] Properties { 
            get { return CGraphProperties.GetCollection<Resource[]>("Properties"); }
            set { CGraphProperties.SetCollection("Properties", value); }
        }
    }

    // microsoft.graph.assignedLicense
    public sealed class AssignedLicense : Resource
    {
        /// <summary>
        /// Declared as IEnumerable&lt;Guid&gt;, so the GetCollection type hint takes Guid from its
        /// single generic argument.
        /// </summary>
        public IEnumerable<Guid> DisabledPlans
        {
            get { return CGraphProperties.GetCollection<IEnumerable<Guid>>("DisabledPlans"); }
            set { CGraphProperties.SetCollection("DisabledPlans", value); }
        }

        /// <summary>
        /// Nullable, so an unset value can come back as null instead of failing the cast.
        /// </summary>
        public Guid? SkuId
        {
            get { return CGraphProperties.Get<Guid?>("SkuId"); }
            set { CGraphProperties.Set("SkuId", value); }
        }
    }

    // microsoft.graph.assignedPlan
    public class AssignedPlan : Resource
    {
    }

    // microsoft.graph.automaticRepliesSetting
    public sealed class AutomaticRepliesSetting : Resource
    {
        /// <summary>
        /// Nested resources are stored as one value, not as a collection.
        /// </summary>
        public DateTimeTimeZone ScheduledEndDateTime
        {
            get { return CGraphProperties.Get<DateTimeTimeZone>("ScheduledEndDateTime"); }
            set { CGraphProperties.Set("ScheduledEndDateTime", value); }
        }

        public DateTimeTimeZone ScheduledStartDateTime
        {
            get { return CGraphProperties.Get<DateTimeTimeZone>("ScheduledStartDateTime"); }
            set { CGraphProperties.Set("ScheduledStartDateTime", value); }
        }

        public string Status
        {
            get { return CGraphProperties.Get<string>("Status"); }
            set { CGraphProperties.Set("Status", value); }
        }
    }

    // microsoft.graph.dateTimeTimeZone
    public sealed class DateTimeTimeZone : Resource
    {
        /// <summary>
        /// Plain auto-properties: unlike the other types here, these values are held by the
        /// properties themselves, not in CGraphProperties.
        /// </summary>
        public string DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    // microsoft.graph.localeInfo
    public sealed class LocaleInfo : Resource
    {
        public string Locale
        {
            get { return CGraphProperties.Get<string>("Locale"); }
            set { CGraphProperties.Set("Locale", value); }
        }
        public string DisplayName
        {
            get { return CGraphProperties.Get<string>("DisplayName"); }
            set { CGraphProperties.Set("DisplayName", value); }
        }
    }

    // microsoft.graph.mailboxSettings
    public sealed class MailboxSettings : Resource
    {
        public string ArchiveFolder
        {
            get { return CGraphProperties.Get<string>("ArchiveFolder"); }
            set { CGraphProperties.Set("ArchiveFolder", value); }
        }

        /// <summary>
        /// A nested resource held as a single value under its property name.
        /// </summary>
        public AutomaticRepliesSetting AutomaticRepliesSetting
        {
            get { return CGraphProperties.Get<AutomaticRepliesSetting>("AutomaticRepliesSetting"); }
            set { CGraphProperties.Set("AutomaticRepliesSetting", value); }
        }

        public LocaleInfo Language
        {
            get { return CGraphProperties.Get<LocaleInfo>("Language"); }
            set { CGraphProperties.Set("Language", value); }
        }

        public string TimeZone
        {
            get { return CGraphProperties.Get<string>("TimeZone"); }
            set { CGraphProperties.Set("TimeZone", value); }
        }

        public WorkingHours WorkingHours
        {
            get { return CGraphProperties.Get<WorkingHours>("WorkingHours"); }
            set { CGraphProperties.Set("WorkingHours", value); }
        }
    }

    // microsoft.graph.passwordProfile
    public sealed class PasswordProfile : Resource
    {
        /// <summary>
        /// bool? lets an unset flag read as null.
        /// </summary>
        public bool? ForceChangePasswordNextSignIn { 
            get { return CGraphProperties.Get<bool?>("ForceChangePasswordNextSignIn"); }
            set { CGraphProperties.Set("ForceChangePasswordNextSignIn", value); }
        }

        public string Password { 
            get { return CGraphProperties.Get<string>("Password"); }
            set { CGraphProperties.Set("Password", value); }
        }
    }

    // microsoft.graph.provisionedPlan
    public sealed class ProvisionedPlan : Resource
    {
        /// <summary>
        /// Statuses are kept as the strings given, with no parsing or checking.
        /// </summary>
        public string CapabilityStatus
        {
            get { return CGraphProperties.Get<string>("CapabilityStatus"); }
            set { CGraphProperties.Set("CapabilityStatus", value); }
        }

        public string ProvisioningStatus
        {
            get { return CGraphProperties.Get<string>("ProvisioningStatus"); }
            set { CGraphProperties.Set("ProvisioningStatus", value); }
        }

        public string Service
        {
            get { return CGraphProperties.Get<string>("Service"); }
            set { CGraphProperties.Set("Service", value); }
        }
    }
}
