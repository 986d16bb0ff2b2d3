using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema
{
    /// <summary>
    /// Resembents a schema annotation
    /// </summary>
    public class annotation : GraphObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="annotation"/> class.
        /// </summary>
        public annotation()
        {
            // The list is created up front so that ToString and callers can add to it without a
            // null check, unless a caller later sets it to null.
            annotations = new List<annotationValue>();
        }

        /// <summary>
        /// Gets or sets the member key.
        /// </summary>
        /// <value>
        /// The member key.
        /// </value>
        public string key
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        /// <value>
        /// The target.
        /// </value>
        public string target
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Gets or sets the annotations.
        /// </summary>
        /// <value>
        /// The annotations.
        /// </value>
        public List<annotationValue> annotations
        {
            // The property is stored in the property bag, so the same List instance is returned on
            // each read.
            get { return GetMember<List<annotationValue>>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Returns string representation of the object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The output shows the key and target followed by each annotation value's own string
            // form, separated by spaces. It throws if the list has been set to null.
            return $"{key} {target} {string.Join(" ",annotations.Select(item => item.ToString()))}";
        }
    }

    /// <summary>
    /// Represents a annotation complex value
    /// </summary>
    public class complexValue : GraphObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="complexValue"/> class.
        /// </summary>
        public complexValue()
        {
            // The type name is written straight into the bag with preserveNulls, because
            // complexValue has no objectType property to assign.
            Set("objectType", "cyverex.graph.complexValue", preserveNulls: true);
        }
    }

    /// <summary>
    /// Represents a complex annotation value
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Schema.annotationValue" />
    public sealed class annotationComplexValue : annotationValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="annotationComplexValue"/> class.
        /// </summary>
        public annotationComplexValue() : base("cyverex.graph.annotationComplexValue")
        {
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public complexValue value
        {
            // This holds a single complex value.
            get { return GetMember<complexValue>(); }
            set { SetMember(value); }
        }
    }

    /// <summary>
    /// Represents a complex annotation value
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Schema.annotationValue" />
    public sealed class annotationComplexCollectionValue : annotationValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="annotationComplexCollectionValue"/> class.
        /// </summary>
        public annotationComplexCollectionValue() : base("cyverex.graph.annotationComplexCollectionValue")
        {
        }

        /// <summary>
        /// Gets or sets the string.
        /// </summary>
        /// <value>
        /// The string.
        /// </value>
        public complexValue[] values
        {
            // This holds several complex values in one annotation.
            get { return GetMember<complexValue[]>(); }
            set { SetMember(value); }
        }
    }

    /// <summary>
    /// Defines basic carrier for annotation info
    /// </summary>
    public abstract class annotationValue : GraphObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="annotationValue"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        public annotationValue(string type)
        {
            // Every concrete annotation value passes its own type name here, so the type is fixed
            // when the object is constructed.
            Set("objectType", type, preserveNulls: true);
        }

        /// <summary>
        /// Gets or sets the term.
        /// </summary>
        /// <value>
        /// The term.
        /// </value>
        public string term
        {
            // The term names the annotation that the value belongs to.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }
    }

    /// <summary>
    /// Represents a boolean annotation value
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Schema.annotationValue" />
    public sealed class annotationBoolValue : annotationValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="annotationBoolValue"/> class.
        /// </summary>
        public annotationBoolValue() : base("cyverex.graph.annotationBoolValue")
        {
        }

        /// <summary>
        /// Gets or sets the bool.
        /// </summary>
        /// <value>
        /// The bool.
        /// </value>
        public bool @bool
        {
            // The @ prefix lets a C# keyword serve as the member name, and the stored key is bool.
            get { return GetMember<bool>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Returns string representation of the object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The output looks like term:True.
            return $"{term}:{@bool}";
        }
    }

    /// <summary>
    /// Represents a string annotation value
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Schema.annotationValue" />
    public sealed class annotationStringValue : annotationValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="annotationStringValue"/> class.
        /// </summary>
        public annotationStringValue() : base("cyverex.graph.annotationStringValue")
        {
        }

        /// <summary>
        /// Gets or sets the string.
        /// </summary>
        /// <value>
        /// The string.
        /// </value>
        public string @string
        {
            // The stored key is string, matching the member name.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// Returns string representation of the object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Concatenation turns a null term or value into an empty string.
            return term + ":" + @string;
        }
    }

    /// <summary>
    /// Represents a int64 annotation value
    /// </summary>
    public sealed class annotationIntValue : annotationValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="annotationIntValue"/> class.
        /// </summary>
        public annotationIntValue() : base("cyverex.graph.annotationIntValue")
        {
        }

        /// <summary>
        /// Gets or sets the int.
        /// </summary>
        /// <value>
        /// The int.
        /// </value>
        public long @int
        {
            // Despite the name int, the value is held as a 64-bit long.
            get { return GetMember<long>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Returns string representation of the object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The output looks like term:42.
            return $"{term}:{@int}";
        }
    }
}
