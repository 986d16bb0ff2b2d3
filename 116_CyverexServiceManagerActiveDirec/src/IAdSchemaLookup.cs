using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    /// <summary>
    /// Provides info about the current AD schema.
    /// </summary>
    public interface IAdSchemaLookup
    {
        /// <summary>
        /// Returns attribute Name for the given attribute/class Schema ID GUID.
        /// </summary>
        /// <param name="schemaIdGuid">Schema Id.</param>
        /// <returns>Name of the schema entity or null.</returns>
        string? GetPropertyName(Guid schemaIdGuid);

        /// <summary>
        /// Returns class Name for the given class Schema ID GUID.
        /// </summary>
        /// <param name="schemaIdGuid">Schema Id.</param>
        /// <returns>Name of the schema entity or null.</returns>
        string? GetClassName(Guid schemaIdGuid);

        /// <summary>
        /// Returns property set Name for the given property set Schema ID GUID.
        /// </summary>
        /// <param name="schemaIdGuid">Schema Id.</param>
        /// <returns>Name of the schema entity or null.</returns>
        string? GetPropertySetName(Guid schemaIdGuid);

        /// <summary>
        /// Returns the list of mandatory attribute names for the given class name.
        /// </summary>
        /// <param name="className">The class name</param>
        /// <returns>List of properties names</returns>
        /// <exception cref="ArgumentException">In case the class does not exist.</exception>
        /// <exception cref="ArgumentNullException">In case the given value is null.</exception>
        IEnumerable<string> GetMandatoryAttributes(string className);

        /// <summary>
        /// Returns the list of attribute names with the given the syntax attribute.
        /// </summary>
        /// <param name="directorySyntax">Attribute syntax.</param>
        /// <returns>List of properties names.</returns>
        /// <exception cref="ArgumentNullException"> In case the given value is null.</exception>
        IEnumerable<string> GetSyntaxAttributes(ActiveDirectorySyntax directorySyntax);

        /// <summary>
        /// Returns attribute schema Id GUID value for the givem attribute name.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <returns>Unique id for the property or null if the property does not exist.</returns>
        Guid? GetPropertySchemaGuid(string propertyName);
    }
}
