/*
 * Turns CLR attributes on the types and properties behind an EDM model into vocabulary
 * annotations. GetCodeAnnotations visits each annotatable structured type that has a CLR type
 * attached. It passes every attribute on the class, and on each public property with a matching
 * declared EDM property, to GetAttributeAnnotation. That method maps the attribute's exact runtime
 * type to a short term name, resolves the term through the term store, and wraps the attribute's
 * value as a boolean or string constant. Attributes with no term or no supported value shape are
 * logged and left out of the result.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace Cyverex.ServiceManager.Schema
{
    public class CodeFirstAnnotations : ICodeFirstAnnotations
    {
        private readonly ILog logger;
        private readonly ITermStore termStore;
        /// <summary>
        /// Lookup uses the attribute's exact runtime type, so a subclass of a listed attribute does
        /// not match and yields no annotation.
        /// </summary>
        private readonly Dictionary<Type, string> termNameByAttribute = new()
        {
            { typeof(KeyAttribute), Contracts.Constants.ShortTerms.Key },
            { typeof(LookupKeyAttribute), Contracts.Constants.ShortTerms.LookupKey },
            { typeof(HeavyAttribute), Contracts.Constants.ShortTerms.Heavy },
            { typeof(ComputedAttribute), Contracts.Constants.ShortTerms.Computed },
            { typeof(ReadOnlyAttribute), Contracts.Constants.ShortTerms.ReadOnly },
            { typeof(ConfidentialAttribute), Contracts.Constants.ShortTerms.Confidential },
            { typeof(SystemAttribute), Contracts.Constants.ShortTerms.System },
            { typeof(DefaultSetAttribute), Contracts.Constants.ShortTerms.DefaultSet },
            { typeof(RequiredAttribute), Contracts.Constants.ShortTerms.Required },
            { typeof(AnrSetAttribute), Contracts.Constants.ShortTerms.ANRSet },
            { typeof(DisplayNameAttribute), Contracts.Constants.ShortTerms.DisplayName },
            { typeof(DisableDeletionAttribute), Contracts.Constants.ShortTerms.DisableDeletion },
            { typeof(DisableCreationAttribute), Contracts.Constants.ShortTerms.DisableCreation },
            { typeof(DisabledUpdateAttribute), Contracts.Constants.ShortTerms.DisabledUpdate },
            { typeof(DisableChangeHistoryAttribute), Contracts.Constants.ShortTerms.DisableChangeHistory },
            { typeof(UrlAttribute), Contracts.Constants.ShortTerms.DecorateValueAsURL },
            { typeof(BackLinkAttribute), Contracts.Constants.ShortTerms.BackLink },
            { typeof(ForwardLinkAttribute), Contracts.Constants.ShortTerms.ForwardLink },
            { typeof(DynamicTypeAttribute), Contracts.Constants.ShortTerms.ShowModifiedPropertiesTab },
            { typeof(CompressedAttribute), Contracts.Constants.ShortTerms.Compressed },
            { typeof(HideColumnAttribute), Contracts.Constants.ShortTerms.HideColumn },
        };
        public CodeFirstAnnotations(ILog logger, ITermStore termStore)
        {
            this.logger = logger;
            this.termStore = termStore;
        }
        public IEnumerable<IEdmVocabularyAnnotation> GetCodeAnnotations(IEdmModel model)
        {
            var result = new List<IEdmVocabularyAnnotation>();
            // Only types that can carry vocabulary annotations are visited, which makes the cast
            // to IEdmVocabularyAnnotatable below succeed.
            var structures = model.SchemaElements.OfType<IEdmStructuredType>()
                .Where(item => item is IEdmVocabularyAnnotatable);
            foreach (var structure in structures)
            { 
                var annotation = model.GetAnnotationValue<ClrTypeAnnotation>(structure);
                // Types built without a CLR type annotation have no attributes to read, so they
                // contribute nothing.
                if (annotation?.ClrType == null)
                {
                    continue;
                }
                
                foreach (var customAttribute in annotation.ClrType.GetCustomAttributes())
                {
                    var attributeAnnotation = GetAttributeAnnotation(structure as IEdmVocabularyAnnotatable, customAttribute);
                    if (attributeAnnotation != null)
                    {
                        result.Add(attributeAnnotation);
                    }
                }
                
                // Reflection returns public properties, including inherited ones, but only
                // properties declared on this EDM type are matched. A property declared on a base
                // EDM type is therefore skipped here.
                foreach (var prop in annotation.ClrType.GetProperties())
                {
                    // Names are compared ignoring case, so CLR "DisplayName" pairs with EDM
                    // "displayName".
                    var edmProp = structure.DeclaredProperties.FirstOrDefault(a => a.Name.Equals(prop.Name, System.StringComparison.OrdinalIgnoreCase));
                    if (edmProp == null)
                    {
                        continue;
                    }
                    
                    foreach (var customAttribute in prop.GetCustomAttributes())
                    {
                        var attributeAnnotation = GetAttributeAnnotation(edmProp, customAttribute);
                        if (attributeAnnotation != null)
                        {
                            result.Add(attributeAnnotation);
                        }
                    }
                }
            }
            return result;
        }
        private IEdmVocabularyAnnotation GetAttributeAnnotation(IEdmVocabularyAnnotatable target, Attribute attributeValue)
        {
            var term = GetAttributeTerm(attributeValue);
            // A null term covers both an attribute type missing from the map and a term name the
            // store cannot find. Unrelated framework attributes end up here too, which is why this
            // is logged only at info level.
            if (term == null)
            {
                logger.Info($"Attribute term not found. {attributeValue.GetType().Name}");
                return null;
            }
            IEdmExpression expression;
            if (attributeValue is CaFlagsAttribute attributeFlag || attributeValue is RequiredAttribute)
            {
                // A flags attribute contributes its own Value. A RequiredAttribute that is not a
                // flags attribute has no value, so it becomes a constant true.
                expression = new EdmBooleanConstant(((attributeValue as CaFlagsAttribute)?.Value) ?? true);
            }
            else if (attributeValue is CaStringAttribute attributeString)
            {
                expression = new EdmStringConstant(attributeString.Value);
            }
            else
            {
                // The attribute type is mapped to a term but is neither a flags, Required nor
                // string attribute, so no expression can be built.
                logger.Warn($"Attribute is not supported. {attributeValue}");
                return null;
            }
            return new EdmVocabularyAnnotation(target, term, expression);
        }
        private IEdmTerm GetAttributeTerm(Attribute attribute)
        {
            // A missing key leaves name null, and the whitespace check also rejects an empty
            // mapped name before the term store is called.
            termNameByAttribute.TryGetValue(attribute.GetType(), out var name);
            if (!string.IsNullOrWhiteSpace(name))
            {
                return termStore.FindNativeTerm(name);
            }
            return null;
        }
    }
}
