/*
 * Looks up annotation values for a schema class, or for one property of it, by the class name and
 * a single annotation term. Every lookup resolves the class name to a structured type through the
 * schema, then asks the effective-annotation service for the annotation restricted to that one
 * term, then reads the term's value as a string, boolean, integer or caller-chosen type. Overloads
 * that take a property name read property-level annotations; those without one read type-level
 * annotations.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System.Collections.Generic;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using Models = Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema
{
    public class AnnotationHelper : IAnnotationHelper
    {
        private readonly ILog logger;

        private readonly ISchema schema;

        private readonly IEffectiveAnnotationService effectiveAnnotationService;

        public AnnotationHelper(
            ISchema schema,
            IEffectiveAnnotationService effectiveAnnotationService,
            ILog logger)
        {
            this.logger = logger;
            this.effectiveAnnotationService = effectiveAnnotationService;
            this.schema = schema;
        }

        /// <summary>
        /// Reads the display-name term from the property's annotation; the overload below reads the
        /// same term from the class itself.
        /// </summary>
        public string GetDisplayName(string className, string property)
        {
            return GetPropertyStringAnnotation(className, property, Constants.ShortTerms.DisplayName);
        }

        public string GetDisplayName(string className)
        {
            return GetTypeStringAnnotation(className, Constants.ShortTerms.DisplayName);
        }

        /// <summary>
        /// The property-level path never yields null here: a missing annotation or a non-boolean
        /// value comes back as false.
        /// </summary>
        public bool? GetBooleanAnnotation(string className, string property, string term)
        {
            return GetPropertyBoolAnnotation(className, property, term);
        }

        public string GetStringAnnotation(string className, string property, string term)
        {
            return GetPropertyStringAnnotation(className, property, term);
        }

        /// <summary>
        /// Accepts the value boxed as either long or int, so callers get one integer type whichever
        /// way it was stored.
        /// </summary>
        public long? GetIntAnnotation(string className, string property, string term)
        {
            var propertyAnnotation = GetPropertyAnnotation(className, property, term);
            object attrInfo = propertyAnnotation?.Get(term);

            if (attrInfo is long longValue)
            {
                return longValue;
            }
            else if (attrInfo is int intValue)
            {
                // For example, a stored int 5 becomes 5L, while a stored string "5" or a missing
                // annotation gives null.
                return (long)intValue;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the property overload, this keeps null when the annotation or value is absent.
        /// </summary>
        public bool? GetBooleanAnnotation(string className, string term)
        {
            return GetTypeBoolAnnotation(className, term);
        }

        public string GetStringAnnotation(string className, string term)
        {
            return GetTypeStringAnnotation(className, term);
        }

        /// <summary>
        /// Passes the term as a one-element term list, the same shape every service call in this
        /// class uses.
        /// </summary>
        public IEnumerable<Models.Schema.effectiveAnnotation> GetPropertiesAnnotations(string className, string term)
        {
            return effectiveAnnotationService.GetPropertiesAnnotations(this.schema.GetStructuredType(className), new string[] { term });
        }

        /// <summary>
        /// The resolved type goes straight to the service without the null check made in the
        /// private GetTypeAnnotation; when an annotation comes back, default(T) is passed to Get as
        /// its fallback.
        /// </summary>
        public T GetTypeAnnotation<T>(string className, string term)
        {
            var typeAnnotation = effectiveAnnotationService.GetTypeAnnotation(this.schema.GetStructuredType(className), new string[] { term });

            if (typeAnnotation != null)
            {
                return typeAnnotation.Get(term, default(T));
            }

            return default(T);
        }

        private string GetPropertyStringAnnotation(string className, string property, string term)
        {
            var propertyAnnotation = GetPropertyAnnotation(className, property, term);
            return propertyAnnotation?.Get<string>(term);
        }

        /// <summary>
        /// The ?? false collapses a missing annotation or a null value into false.
        /// </summary>
        private bool GetPropertyBoolAnnotation(string className, string property, string term)
        {
            var propertyAnnotation = GetPropertyAnnotation(className, property, term);
            return propertyAnnotation?.Get<bool?>(term) ?? false;
        }

        private string GetTypeStringAnnotation(string className, string term)
        {
            var typeAnnotation = GetTypeAnnotation(className, term);
            return typeAnnotation?.Get<string>(term);
        }

        private bool? GetTypeBoolAnnotation(string className, string term)
        {
            var typeAnnotation = GetTypeAnnotation(className, term);
            return typeAnnotation?.Get<bool?>(term);
        }
        
        private Models.Schema.effectiveAnnotation GetPropertyAnnotation(string className, string property, string term)
        {
            var structuredType = this.schema.GetStructuredType(className);
            return effectiveAnnotationService.GetPropertyAnnotation(structuredType, property, new string[] { term });
        }

        /// <summary>
        /// An unknown class name short-circuits to null before the service is called, so the string
        /// and boolean type readers then return null.
        /// </summary>
        private Models.Schema.effectiveAnnotation GetTypeAnnotation(string className, string term)
        {
            var structuredType = schema.GetStructuredType(className);
            if (structuredType == null)
            {
                return null;
            }
            return effectiveAnnotationService.GetTypeAnnotation(structuredType, new string[] { term });
        }
    }
}
