using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    /// <summary>
    /// Resolves the effective annotation value across all sources and templates; check IsReady
    /// before use.
    /// </summary>
    public interface IAnnotationService
    {
        /// <summary>
        /// True, if schema downloaded and ready to use
        /// </summary>
        /// <returns></returns>
        bool IsReady();

        /// <summary>
        ///     Returns, if present, the effective value of the given term
        ///     from all possible sources and templates for a given class.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="terms">Terms sorted by priority</param>
        effectiveAnnotation GetTypeAnnotation(IEdmStructuredType type, params string[] terms);

        /// <summary>
        ///     Returns, if present, the effective value of the given term
        ///     from all possible sources and templates for a given class property.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="property"></param>
        /// <param name="terms">Terms sorted by priority</param>
        effectiveAnnotation GetPropertyAnnotation(IEdmStructuredType type, string property, params string[] terms);

        /// <summary>
        ///     Returns, if present, the effective value of the given term
        ///     from all possible sources and templates for a given class property.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="terms">Terms sorted by priority</param>
        effectiveAnnotation GetPropertyAnnotation(IEdmProperty property, params string[] terms);

        IEnumerable<effectiveAnnotation> GetPropertiesAnnotations(IEdmStructuredType type, params string[] terms);

        IEnumerable<effectiveAnnotation> GetAnnotations(IEdmStructuredType type, params string[] terms);

        /// <summary>
        ///     Returns, if present, the effective value of the navigation
        ///     property annotations from all possible sources and templates
        ///     for a given class.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="adminClient">Is request from admin client</param>
        IEnumerable<navigationDescriptor> GetNavigationAnnotations(IEdmStructuredType type, bool adminClient);

        /// <summary>
        ///     Returns annotations for operations of given type
        /// </summary>
        /// <param name="type">Edm type. Optional</param>
        /// <param name="terms">Terms sorted by priority</param>
        IEnumerable<effectiveAnnotation> GetOperationAnnotations(IEdmStructuredType type, params string[] terms);

        /// <summary>
        ///     Returns annotations for operations of given type
        /// </summary>
        /// <param name="operationSignature"></param>
        /// <param name="type">Edm type. Optional</param>
        /// <param name="terms">Terms sorted by priority</param>
        effectiveAnnotation GetOperationAnnotations(string operationSignature, IEdmStructuredType type, params string[] terms);

        /// <summary>
        ///     Returns, if present, the effective value of the given term
        ///     from all possible sources including graphObject instance (object and property level only)
        /// </summary>
        /// <param name="graphObject"></param>
        /// <param name="declaringType"></param>
        IEnumerable<effectiveAnnotation> GetInstanceAnnotations(GraphObject graphObject,
            IEdmStructuredType declaringType = null);
    }
}
