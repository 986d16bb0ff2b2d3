using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
namespace Cyverex.ServiceManager.Schema.Contracts
{
    /// <summary>
    /// Reads annotation values by class name. Nullable results distinguish a missing annotation
    /// from a false or zero value.
    /// </summary>
    public interface IAnnotationHelper
    {
        /// <summary>
        /// Gets the display name annotation value for the specified type.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <returns>System.String.</returns>
        string GetDisplayName(string className);

        /// <summary>
        /// Gets the display name annotation value for the specify type's property.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="property">The property.</param>
        /// <returns>System.String.</returns>
        string GetDisplayName(string className, string property);

        /// <summary>
        /// Gets the boolean annotation value for the specified type.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="property">The property.</param>
        /// <param name="term">The term.</param>
        /// <returns>System.Nullable&lt;System.Boolean&gt;.</returns>
        bool? GetBooleanAnnotation(string className, string property, string term);

        /// <summary>
        /// Gets the string annotation value for the specified type.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="property">The property.</param>
        /// <param name="term">The term.</param>
        /// <returns>System.String.</returns>
        string GetStringAnnotation(string className, string property, string term);

        /// <summary>
        /// Gets the integer annotation value for the specified type.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="property">The property.</param>
        /// <param name="term">The term.</param>
        /// <returns>System.Nullable&lt;System.Int64&gt;.</returns>
        long? GetIntAnnotation(string className, string property, string term);

        /// <summary>
        /// Gets the boolean annotation of class for the specified target.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="term">The term.</param>
        /// <returns>System.Nullable&lt;System.Boolean&gt;.</returns>
        bool? GetBooleanAnnotation(string className, string term);

        /// <summary>
        /// Gets the string annotation of class for the specified target.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="term">The term.</param>
        /// <returns>System.String.</returns>
        string GetStringAnnotation(string className, string term);

        /// <summary>
        /// Gets the annotations of property for the specified class.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        /// <param name="term">The term.</param>
        /// <returns>The effective annotations of the properties.</returns>
        IEnumerable<effectiveAnnotation> GetPropertiesAnnotations(string className, string term);

        /// <summary>
        /// Get annotations from specified type.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="className">full class name of the model</param>
        /// <param name="term">term of the annotation to return</param>
        /// <returns></returns>
        T GetTypeAnnotation<T>(string className, string term);
    }
}
