/*
 * Defines small JSON records that the other payloads reuse. ObjectIdAndNameData is an
 * id/dn/mail/tag reference that appears as manager, owner, subordinate and group entries.
 * OneDriveSiteAdminData is a person record that adds name and upn. AzureAttributeInfo describes
 * one attribute's type and navigation traits. ScheduledTasksJsonData maps names to long values.
 * All of these types derive from ValueJsonData except AzureAttributeInfo, which is a plain class.
 * Each type only stores values, and instances are built through the Create helpers or object
 * initializers.
 */
namespace Cyverex.PolicyManager.Common.Suspend
{
    public class ObjectIdAndNameData : ValueJsonData<ObjectIdAndNameData>
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("dn")]
        public string Dn
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("tag")]
        public string Tag
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("mail")]
        public string Mail
        {
            get;
            set;
        }

        /// <summary>
        /// tag is optional and defaults to null. All arguments are stored as given, with no check
        /// for null or empty ids.
        /// </summary>
        public static ObjectIdAndNameData Create(string id, string dn, string mail, string tag = null)
        {
            return new ObjectIdAndNameData { Id = id, Tag = tag, Dn = dn, Mail = mail };
        }
    }

    /// <summary>
    /// Serves both as a site-admin entry and, in MailboxDelegatesData, as a delegate entry. The
    /// Name and Upn keys are capitalized while id, mail and tag are lowercase, so the written JSON
    /// mixes key casing.
    /// </summary>
    public class OneDriveSiteAdminData : ValueJsonData<OneDriveSiteAdminData>
    {
        [Newtonsoft.Json.JsonProperty("id")] 
        public string Id
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("Name")]
        public string Name
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("Upn")]
        public string Upn
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("mail")]
        public string Mail
        {
            get;
            set;
        }

        [Newtonsoft.Json.JsonProperty("tag")]
        public string Tag
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Describes one attribute's shape: a CLR type or a complex OData type, whether it is nullable,
    /// a collection or a navigation, and the source property it syncs from when
    /// IsSyncedFromADProperty is true.
    /// </summary>
    public class AzureAttributeInfo
    {
        [Newtonsoft.Json.JsonProperty("attrName")]
        public string AttrName { get; set; }

        [Newtonsoft.Json.JsonProperty("complexAttrName")]
        public string ComplexAttrName { get; set; }

        [Newtonsoft.Json.JsonProperty("isClrType")]
        public bool IsClrType { get; set; }

        [Newtonsoft.Json.JsonProperty("clrType")]
        public string ClrType { get; set; }

        [Newtonsoft.Json.JsonProperty("complexODataType")]
        public string ComplexODataType { get; set; }

        [Newtonsoft.Json.JsonProperty("complexODataPropertyType")]
        public string ComplexODataPropertyType { get; set; }

        [Newtonsoft.Json.JsonProperty("isNullable")]
        public bool IsNullable { get; set; }

        [Newtonsoft.Json.JsonProperty("isNavigation")]
        public bool IsNavigation { get; set; }

        [Newtonsoft.Json.JsonProperty("navigationId")]
        public string NavigationId { get; set; }

        [Newtonsoft.Json.JsonProperty("navigationDisplay")]
        public string NavigationDisplay { get; set; }

        [Newtonsoft.Json.JsonProperty("isCollection")]
        public bool IsCollection { get; set; }

        [Newtonsoft.Json.JsonProperty("isComplexType")]
        public bool IsComplexType { get; set; }

        [Newtonsoft.Json.JsonProperty("isSyncedFromADProperty")]
        public bool IsSyncedFromADProperty { get; set; }

        [Newtonsoft.Json.JsonProperty("syncedFromADProperty")]
        public string SyncedFromADProperty { get; set; }
    }

    public class ScheduledTasksJsonData : ValueJsonData<ScheduledTasksJsonData>
    {
        /// <summary>
        /// This property has no JsonProperty attribute, so under default Newtonsoft naming its key
        /// is CreatedOperations, and renaming the property changes the stored JSON. Create starts
        /// it as an empty dictionary.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, long> CreatedOperations { get; set; }

        public static ScheduledTasksJsonData Create()
        {
            return new ScheduledTasksJsonData { CreatedOperations = new System.Collections.Generic.Dictionary<string, long>()};
        }
    }
}
