using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema
{
    /// <summary>
    /// Represents effective annotation
    /// </summary>
    public class effectiveAnnotation : GraphObject
    {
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
        /// Returns string representation of the object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Only bag entries whose key ends in Annotation are listed. For example, a key
            // requiredAnnotation holding the value x prints as "requiredAnnotation: x". A null
            // value throws.
            string rules = string.Join(" ", Properties.Where(a => a.Key.EndsWith("Annotation"))
                .Select(a => a.Key + ": " + a.Value.ToString()));

            // Concatenation prints a null target as empty.
            return "Target: " + target + " Values: " + rules;
        }
    }

    /// <summary>
    /// Represents property annotation
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Schema.effectiveAnnotation" />
    public class propertyEffectiveAnnotation: effectiveAnnotation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="propertyEffectiveAnnotation"/> class.
        /// </summary>
        public propertyEffectiveAnnotation()
        {
            // Each subclass differs from the others only by the object type name it sets.
            this.SetObjectType("cyverex.graph.propertyEffectiveAnnotation");
        }
    }

    /// <summary>
    /// Represents navigation property effective annotation
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Schema.effectiveAnnotation" />
    public class navigationPropertyEffectiveAnnotation : effectiveAnnotation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="navigationPropertyEffectiveAnnotation"/> class.
        /// </summary>
        public navigationPropertyEffectiveAnnotation()
        {
            // This type name marks the annotation as applying to a navigation property.
            this.SetObjectType("cyverex.graph.navigationPropertyEffectiveAnnotation");
        }
    }

    /// <summary>
    /// Represents type effective annotation
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Schema.Contracts.Models.Schema.effectiveAnnotation" />
    /// <seealso cref="effectiveAnnotation" />
    public class typeEffectiveAnnotation : effectiveAnnotation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="typeEffectiveAnnotation"/> class.
        /// </summary>
        public typeEffectiveAnnotation()
        {
            // This type name marks the annotation as applying to a type.
            this.SetObjectType("cyverex.graph.typeEffectiveAnnotation");
        }
    }
}
