using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Queries
{
    /// <summary>
    /// Represents a case insensitive dictionary element class.
    /// </summary>
    public abstract class dictionaryElement : entity
    {
        /// <summary>
        /// Gets or sets the unique, case insensitive identifier of element.
        /// </summary>
        /// <value>
        /// The unique, case insensitive identifier of element.
        /// </value>
        public string name
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents a dictionary of canonical names of predefined query constants.
    /// </summary>
    public class dictionaryRoot : singletonEntity
    {
        /// <summary>
        /// Gets or sets the canonical name for a target object type.
        /// </summary>
        /// <value>
        /// The canonical name for a target object type.
        /// </value>
        public targetObjectElement[] targetObjects { get; set; }


        /// <summary>
        /// Gets or sets the canonical name for the query initiator.
        /// </summary>
        /// <value>
        /// The canonical name for the query initiator.
        /// </value>
        public initiatorElement[] initiators { get; set; }


        /// <summary>
        /// Gets or sets the name of the modified property.
        /// </summary>
        /// <value>
        /// The name of the modified property.
        /// </value>
        public propertyNameElement[] modifiedProperties { get; set; }


        /// <summary>
        /// Gets or sets the target object type full name in a human-readable form.
        /// </summary>
        /// <value>
        /// The target object type full name in a human-readable form.
        /// </value>
        public objectTypeElement[] targetTypes { get; set; }


        /// <summary>
        /// Gets or sets the service location where an object rests.
        /// </summary>
        /// <value>
        /// The service location where an object rests.
        /// </value>
        public locationElement[] targetLocations { get; set; }
    }


    /// <summary>
    /// Represents a predefined query method initiator.
    /// </summary>
    public class initiatorElement : dictionaryElement
    {
    }


    /// <summary>
    /// Represents a predefined target object type location.
    /// </summary>
    public class locationElement : dictionaryElement
    {
        /// <summary>
        /// Gets or sets the display order.
        /// </summary>
        /// <value>
        /// The display order.
        /// </value>
        public int displayOrder
        {
            get
            {
                return GetMember<int>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Gets or sets the type of the location presented.
        /// </summary>
        /// <value>
        /// The type of the location.
        /// </value>
        /// <example>
        /// 'Filter collection', 'Quick Navigation', etc.
        /// </example>
        public string locationType
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents an object type.
    /// </summary>
    public class objectTypeElement : dictionaryElement
    {
        /// <summary>
        /// Gets or sets the displayed name of the object type.
        /// </summary>
        /// <value>
        /// The displayed name of the object type.
        /// </value>
        public string displayName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }


    /// <summary>
    /// Represents an object property.
    /// </summary>
    public class propertyNameElement : dictionaryElement
    {
        /// <summary>
        /// Gets or sets the displayed name of the property.
        /// </summary>
        /// <value>
        /// The displayed name of the property.
        /// </value>
        public string displayName
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }

        /// <summary>
        /// Gets or sets the name of the type that declares the property.
        /// </summary>
        /// <value>
        /// The name of the type that declares the property.
        /// </value>
        public string declaringType
        {
            get
            {
                return GetMember<string>();
            }

            set
            {
                SetMember(value);
            }
        }
    }
}
