/*
 * Gathers OData vocabulary annotations from JSON templates, XML files, code-first definitions and
 * the schema's own annotation types into one deduplicated set. Every path ends in CacheAnnotation,
 * which keys entries by source, term, qualifier and target and lets a higher or equal priority
 * overwrite the stored priority. The first time a term is cached for a given annotation kind, the
 * schema builder is asked to extend the annotation types for it. InitAsync loads XML annotations,
 * then the default template, then the schema-derived ones. LoadAnnotations loads the default
 * template and code-first annotations, then hands each collected entry to AddEdmAnnotation under
 * the lock. The annotation set is shared state guarded by locker; extendedTypes is a concurrent
 * dictionary.
 */
using System.Collections.Concurrent;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm.Validation;
using Cyverex.ServiceManager.Schema.Extensions;
using Microsoft.OData.Edm.Vocabularies;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using log4net;
using Ensure.That;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema;

public class AnnotationCollector : IAnnotationCollector
{
    private readonly log4net.ILog logger;

    private readonly IRequestService requestService;

    private readonly ITermStore termStore;

    private readonly IExternalAnnotations externalAnnotations;

    private readonly ICodeFirstAnnotations codeFirstAnnotations;
    private readonly ISchemaElementBuilder annotationSchemaBuilder;

    private readonly IFileSystemService fileSystemService;

    /// <summary>
    /// Guards the annotations set; CacheAnnotation, GetAnnotations and the LoadAnnotations loop all
    /// take it, so the set is never changed while it is being enumerated.
    /// </summary>
    private readonly object locker = new object();

    /// <summary>
    /// Identity ignores Priority, Value and GroupKey, so two annotations that differ only in
    /// priority count as the same entry.
    /// </summary>
    private readonly HashSet<CollectedAnnotation> annotations =
        new(new CollectedAnnotationComparer());

    /// <summary>
    /// Keyed by term full name followed by the kind name, so one Term can appear once per
    /// AnnotationKind.
    /// </summary>
    private readonly ConcurrentDictionary<string, Term> extendedTypes = new ConcurrentDictionary<string, Term>();

    public AnnotationCollector(IRequestService requestService, ITermStore termStore,
                               IExternalAnnotations externalAnnotations, ICodeFirstAnnotations codeFirstAnnotations,
                               ISchemaElementBuilder annotationSchemaBuilder, IFileSystemService fileSystemService, ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.termStore = termStore;
        this.externalAnnotations = externalAnnotations;
        this.codeFirstAnnotations = codeFirstAnnotations;
        this.annotationSchemaBuilder = annotationSchemaBuilder;
        this.fileSystemService = fileSystemService;
    }

    /// <summary>
    /// Public entry for an annotation already built against the model; returns null when the target
    /// kind or term value is not recognised.
    /// </summary>
    public Contracts.CollectedAnnotation AddAnnotation(IEdmVocabularyAnnotation annotation, string source, int priority)
    {
        var collected = CreateAnnotation(annotation, source, priority);

        if (collected == null)
        {
            return null;
        }

        return CacheAnnotation(collected);
    }

    /// <summary>
    /// Returns null without building anything if target, term or source is null; a null qualifier
    /// or value is passed through unchanged.
    /// </summary>
    public CollectedAnnotation AddAnnotation(IEdmVocabularyAnnotatable target, string term, IEdmExpression value,
                                             string source, string qualifier, int priority)
    {
        if (target == null || term == null || source == null)
        {
            return null;
        }

        // Resolves the term name to the native EDM term through the term store before wrapping
        // everything in an EdmVocabularyAnnotation.
        var termElement = GetTerm(term);


        var annotation = new EdmVocabularyAnnotation(target, termElement, qualifier, value);

        return AddAnnotation(annotation, source, priority);
    }

    public IEdmTerm GetTerm(string name)
    {
        return termStore.FindNativeTerm(name);
    }

    /// <summary>
    /// Returns a snapshot of the terms that have extended annotation types; a term cached for
    /// several kinds appears once per kind.
    /// </summary>
    public IEnumerable<Term> GetCollectedTerms()
    {
        return extendedTypes.Values.Where((Term a) => a != null).ToArray();
    }

    /// <summary>
    /// Copies the set under the lock so callers can enumerate the result while other threads keep
    /// adding.
    /// </summary>
    public IEnumerable<CollectedAnnotation> GetAnnotations()
    {
        lock (locker)
        {
            return annotations.ToArray();
        }
    }

    public IEnumerable<IEdmTerm> GetTerms()
    {
        // Distinct by full name because the set can hold many annotations with the same term on
        // different targets or sources.
        var terms = annotations.Select(a => a.Term.NativeTerm).DistinctBy(a => a.FullName()).ToArray();
        logger.Info($"Collected {terms.Length} terms.");
        return terms.ToArray();
    }

    public void LoadAnnotations(EdmModel model)
    {
        // Memory figures are whole megabytes from integer division of GC.GetTotalMemory bytes.
        EnsureArg.IsNotNull(model);
        logger.Info($"Schema: Loading annotations. Memory: {GC.GetTotalMemory(false) / 1024 /1024} MB");

        // Template annotations are cached before the code-first ones, and both must be in the set
        // before the loop below hands them on.
        LoadDefaultAnnotations();

        foreach (var annotation in codeFirstAnnotations.GetCodeAnnotations(model))
        {
            // Code-first annotations use the CoreCode source and priority constant, so they keep
            // separate entries from template annotations on the same target and term.
            AddAnnotation(annotation, "CoreCode", Constants.SchemaPriority.CoreCode);
        }
        // Holding the lock keeps CacheAnnotation from changing the set during this enumeration.
        lock (locker)
        {
            foreach (var annotation in annotations)
            {
                AddEdmAnnotation(model, annotation);
            }
        }

        logger.Info($"Schema: Annotations loaded. Memory: {GC.GetTotalMemory(false) / 1024 /1024} MB");
    }

    public Task InitAsync(EdmModel model)
    {
        // Count is taken before loading so the log lines show the model's annotation count before
        // and after initialization.
        var count = model.VocabularyAnnotations.Count();
        logger.Info($"Schema: Initializing annotations. Count: {count} > {model.VocabularyAnnotations.Count()}");
        // Passing true asks LoadXmlAnnotations to push each accepted XML annotation into the model
        // as it is collected.
        LoadXmlAnnotations(model, true);

        LoadDefaultAnnotations();

        // Runs last, so schema-derived annotations are cached after XML and template entries.
        AddSchemaAnnotations(model);

        logger.Info($"Schema: Annotations initialized. Count: {count} > {model.VocabularyAnnotations.Count()}");

        // All work above is synchronous; the method only wraps it in a completed task.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deduplicates by the comparer's identity (source, term, qualifier, target) and keeps the
    /// stored instance when the new priority is equal or higher.
    /// </summary>
    public CollectedAnnotation CacheAnnotation(CollectedAnnotation collected)
    {
        lock (locker)
        {
            if (annotations.TryGetValue(collected, out var existingAnnotation))
            {
                // The debug message is only written when an equal entry arrives with a different
                // priority.
                if (collected.Priority != existingAnnotation.Priority)
                {
                    logger.Debug($"Annotation {collected.Term.FullName} {collected.Target} {collected.Qualifier} {collected.Source} already exists");
                }

                // Only the stored priority changes; the existing entry keeps its old Value. For
                // example, stored priority 100 and new priority 4000 give the stored entry
                // priority 4000. If the new priority is lower, nothing is stored and the new,
                // uncached object is returned.
                if (collected.Priority >= existingAnnotation.Priority)
                {
                    existingAnnotation.Priority = collected.Priority;
                    return existingAnnotation;
                }
            }
            else
            {
                // Only new entries trigger type extension, and that happens inside the lock.
                annotations.Add(collected);
                ExtendAnnotationType(collected.Term, collected.Kind);
            }

            return collected;
        }
    }

    /// <summary>
    /// Used for template entries that already carry a resolved Term and raw value, bypassing
    /// CreateAnnotation.
    /// </summary>
    private CollectedAnnotation AddAnnotation(string target, string targetNamespace, Term term, object termValue, AnnotationKind targetType, string source,
        int priority, string qualifier)
    {
        // A missing template value produces no annotation at all.
        if (termValue == null)
        {
            return null;
        }

        // Plain concatenation with no separator; target "a/b", source "Schema", priority 100 and
        // null qualifier give "a/bSchema100".
        var groupKey = $"{target}{source}{priority}{qualifier}";
        var collected = new CollectedAnnotation
        {
            Priority = priority,
            Source = source,
            Target = target,
            GroupKey = groupKey,
            Term = term,
            Kind = targetType,
            TargetNamespace = targetNamespace,
            Value = termValue,
            Qualifier = qualifier
        };
        return CacheAnnotation(collected);
    }

    /// <summary>
    /// Maps an EDM annotation onto a CollectedAnnotation and returns null when either its target
    /// kind or its term value cannot be resolved.
    /// </summary>
    private CollectedAnnotation CreateAnnotation(IEdmVocabularyAnnotation annotation, string source, int priority)
    {
        AnnotationKind kind;
        // Structural properties are checked before navigation properties, and complex and entity
        // types both map to Type.
        if (annotation.Target is IEdmStructuralProperty)
        {
            kind = AnnotationKind.Property;
        }
        else if (annotation.Target is IEdmNavigationProperty)
        {
            kind = AnnotationKind.NavigationProperty;
        }
        else if (annotation.Target is IEdmComplexType || annotation.Target is IEdmEntityType)
        {
            kind = AnnotationKind.Type;
        }
        else if (annotation.Target is IEdmOperation)
        {
            kind = AnnotationKind.Operation;
        }
        else
        {
            logger.Warn("Unexpected annotation target " + annotation?.Target.GetType().FullName);
            return null;
        }

        // The term store supplies both the Term and the converted value; a null result means the
        // term is unknown to it.
        var term = termStore.GetTermValue(annotation);

        if (term == null)
        {
            return null;
        }

        var qualifier = annotation.Qualifier;

        var target = annotation.Target.GetAnnotationTarget(qualifier);

        // A qualifier equal to the target, or to the first segment of a path-like target, is
        // dropped. For example, target "ns.Item/name" with qualifier "ns.Item" starts with
        // "ns.Item/", so the qualifier becomes null before the namespace and group key are
        // computed.
        if (qualifier != null)
        {
            if (target.Equals(qualifier, StringComparison.OrdinalIgnoreCase) || target.StartsWith(qualifier + "/",
                    StringComparison.OrdinalIgnoreCase))
            {
                qualifier = null;
            }
        }

        var targetNamespace = TargetExtension.GetTargetNamespace(kind, target, qualifier);

        var groupKey = $"{target}{source}{priority}{qualifier}";
        return new CollectedAnnotation
        {
            Priority = priority,
            Source = source,
            Target = target,
            GroupKey = groupKey,
            Term = term.Term,
            Kind = kind,
            TargetNamespace = targetNamespace,
            Value = term.Value,
            Qualifier = qualifier
        };
    }

    /// <summary>
    /// Extends the annotation schema for a term and kind pair only when the key is first added;
    /// because CacheAnnotation calls it under the lock, concurrent callers do not run the factory
    /// twice through this path.
    /// </summary>
    private void ExtendAnnotationType(Term term, AnnotationKind targetType)
    {
        extendedTypes.GetOrAdd(term.FullName + targetType.ToString(), _ =>
        {
            annotationSchemaBuilder.ExtendAnnotationTypes(term, targetType);
            return term;
        });
    }

    private void LoadDefaultAnnotations()
    {
        // The default template path is resolved relative to the file system service's base, so
        // both InitAsync and LoadAnnotations read the same file.
        LoadExternalAnnotations(fileSystemService.GetFullPath("SchemaTemplates/Annotations.json"));
    }


    /// <summary>
    /// Each template entry is enumerable as term-name/value pairs, and every pair with a known term
    /// becomes its own annotation on that entry's target.
    /// </summary>
    public void LoadExternalAnnotations(string templatePath)
    {
        var annotations = externalAnnotations.LoadFromTemplates(templatePath);
        foreach (var annotation in annotations)
        {
            var qualifier = annotation.qualifier;

            // Same qualifier-dropping rule as CreateAnnotation, applied to the template's target
            // string.
            if (annotation.qualifier != null)
            {
                if (annotation.target.Equals(qualifier, StringComparison.OrdinalIgnoreCase) || annotation.target.StartsWith(qualifier + "/", StringComparison.OrdinalIgnoreCase))
                {
                    qualifier = null;
                }
            }
            var kind = annotation.GetTargetKind();
            var targetNamespace = TargetExtension.GetTargetNamespace(kind, annotation.target, qualifier);

            foreach (var graphProperty in annotation)
            {
                // Keys that do not resolve to a term are skipped silently.
                var term = termStore.FindTerm(graphProperty.Key);
                if (term != null)
                {
                    // Template annotations are all cached with source "CoreTemplate" and fixed
                    // priority 4000; null values are discarded by the private overload.
                    AddAnnotation(annotation.target, targetNamespace, term, graphProperty.Value, kind, "CoreTemplate", 4000, qualifier);
                }
            }
        }
    }

    /// <summary>
    /// Caches each annotation read from XML files with source "XmlTemplate" and priority 4000, and
    /// optionally writes the accepted ones back to the model.
    /// </summary>
    private void LoadXmlAnnotations(EdmModel model, bool extendModel)
    {
        EnsureArg.IsNotNull(model);

        foreach (var annotation in externalAnnotations.LoadFromXmlFiles(model))
        {
            var collected = AddAnnotation(annotation, "XmlTemplate", 4000);
            // Entries rejected by CreateAnnotation (null) are neither cached nor written back.
            if (extendModel && collected != null)
            {
                AddEdmAnnotation(model, collected);
            }
        }
    }

    private AnnotationKind GetTargetType(schemaAnnotation schemaAnnotation)
    {
        var objectType = schemaAnnotation.GetObjectType();
        if (objectType == null)
        {
            return AnnotationKind.Property;
        }

        if (objectType.Equals("cyverex.graph.propertyAnnotation", StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.Property;
        }

        if (objectType.Equals("cyverex.graph.navigationPropertyAnnotation", StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.NavigationProperty;
        }

        if (objectType.Equals("cyverex.graph.typeAnnotation", StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.Type;
        }

        if (objectType.Equals("cyverex.graph.operationAnnotation", StringComparison.OrdinalIgnoreCase))
        {
            return AnnotationKind.Operation;
        }

        return AnnotationKind.Property;
    }

    /// <summary>
    /// Adds form-position, display-name, tooltip and grid-column annotations to the properties of
    /// the schema's own annotation types, and form and grid positions to the complex types
    /// reachable from them.
    /// </summary>
    private void AddSchemaAnnotations(EdmModel model)
    {
        // Types the model does not define come back null from FindType and are removed by OfType,
        // as are any that are not structured types.
        var annotatableTypes = new[]
        {
            model.FindType("cyverex.graph.propertyAnnotation"),
            model.FindType("cyverex.graph.navigationPropertyAnnotation"),
            model.FindType("cyverex.graph.typeAnnotation"),
            model.FindType("cyverex.graph.operationAnnotation"),
            model.FindType("cyverex.graph.propertyEffectiveAnnotation"),
            model.FindType("cyverex.graph.navigationPropertyEffectiveAnnotation"),
            model.FindType("cyverex.graph.typeEffectiveAnnotation"),
            model.FindType("cyverex.graph.operationEffectiveAnnotation")
        }.OfType<EdmStructuredType>();

        var complexTypes = new HashSet<IEdmComplexType>();
        var complexCollectionTypes = new HashSet<IEdmComplexType>();

        foreach (var annotatableType in annotatableTypes)
        {
            var isComplexType = annotatableType is IEdmComplexType;
            var position = 10000;


            // Only properties named after a known term are annotated, in name order, so positions
            // without a stored number are stable.
            foreach (var prop in annotatableType.Properties()
                 .Where(a => termStore.IsTermName(a.Name)).OrderBy(a => a.Name).ToArray())
            {
                var term = termStore.FindTerm(prop.Name);
                var displayName = term?.PersistentTerm?.displayName ?? prop.Name.Beautify();
                // Properties whose term has a stored number get 10000 plus that number; the others
                // count up from 10000 in steps of 100, so the first two in name order get 10100
                // and 10200.
                var indexPosition = term?.PersistentTerm == null ? position += 100 : 10000 + term.PersistentTerm.number;

                // Creation-form and properties-form positions always receive the same value.
                AddAnnotation(prop, ShortTerms.CreationFormPosition,
                    indexPosition.GetAnnotationExpression(), "Schema",
                    null, Constants.SchemaPriority.Schema);
                AddAnnotation(prop, ShortTerms.PropertiesFormPosition,
                    indexPosition.GetAnnotationExpression(), "Schema",
                    null, Constants.SchemaPriority.Schema);
                AddAnnotation(prop, ShortTerms.DisplayName,
                    displayName.GetAnnotationExpression(), "Schema",
                    null, Constants.SchemaPriority.Schema);

                if (term != null)
                {
                    if (term.PersistentTerm?.tooltip != null)
                    {
                        AddAnnotation(prop, ShortTerms.Tooltip,
                            term.PersistentTerm.tooltip.GetAnnotationExpression(), "Schema",
                            null, Constants.SchemaPriority.Schema);
                    }
                }

                // Walks into complex property types so they can be given positions in the loop
                // further down.
                LoadComplexTypes(prop);
            }

            // Grid columns are qualified with the type's full name, so each annotation type gets
            // its own column order for shared property names.
            if (isComplexType)
            {
                var fullTypeName = annotatableType.FullTypeName();
                var columnPosition = 10000;
                var targetProp = annotatableType.FindProperty("target");

                // The target column is placed first, at 10000.
                AddAnnotation(targetProp, ShortTerms.GridColumnPosition,
                    columnPosition.GetAnnotationExpression(), "Schema",
                    annotatableType.FullTypeName(), Constants.SchemaPriority.Schema);

                var displayNameProp = annotatableType.FindProperty(ShortTerms.DisplayName.Camelize());

                if (displayNameProp != null)
                {
                    // Display name gets 10100 when present; the type-specific column below then
                    // lands at 10200, or at 10100 when there is no display-name property.
                    AddAnnotation(displayNameProp, ShortTerms.GridColumnPosition,
                        (columnPosition += 100).GetAnnotationExpression(), "Schema",
                        annotatableType.FullTypeName(), Constants.SchemaPriority.Schema);
                }

                if (fullTypeName == "cyverex.graph.propertyEffectiveAnnotation")
                {
                    var propertyPosition = annotatableType.FindProperty(ShortTerms.PropertiesFormPosition.Camelize());

                    AddAnnotation(propertyPosition, ShortTerms.GridColumnPosition,
                        (columnPosition += 100).GetAnnotationExpression(), "Schema",
                        annotatableType.FullTypeName(), Constants.SchemaPriority.Schema);
                }
                else if (fullTypeName == "cyverex.graph.navigationPropertyEffectiveAnnotation")
                {
                    var navigationPropertyPosition =
                        annotatableType.FindProperty(ShortTerms.NavigationPropertyPosition.Camelize());
                    AddAnnotation(navigationPropertyPosition, ShortTerms.GridColumnPosition,
                        (columnPosition += 100).GetAnnotationExpression(), "Schema",
                        annotatableType.FullTypeName(), Constants.SchemaPriority.Schema);
                }
                else if (fullTypeName == "cyverex.graph.operationEffectiveAnnotation")
                {
                    var toolbarPosition = annotatableType.FindProperty(ShortTerms.ActionToolbarPosition.Camelize());
                    AddAnnotation(toolbarPosition, ShortTerms.GridColumnPosition,
                        (columnPosition += 100).GetAnnotationExpression(), "Schema",
                        annotatableType.FullTypeName(), Constants.SchemaPriority.Schema);
                }
            }
        }

        // Properties of each reached complex type get positions 10000, 10100, 10200 and so on in
        // declaration order.
        foreach (var complexType in complexTypes)
        {
            var position = 10000;
            var isComplexCollection = complexCollectionTypes.Contains(complexType);

            foreach (var prop in complexType.Properties())
            {
                AddAnnotation(prop, ShortTerms.CreationFormPosition,
                    position.GetAnnotationExpression(), "Schema",
                    null, Constants.SchemaPriority.Schema);
                AddAnnotation(prop, ShortTerms.PropertiesFormPosition,
                    position.GetAnnotationExpression(), "Schema",
                    null, Constants.SchemaPriority.Schema);

                // Grid column positions are added only for complex types recorded as reached
                // through a collection-typed property.
                if (isComplexCollection)
                {
                    AddAnnotation(prop, ShortTerms.GridColumnPosition,
                        position.GetAnnotationExpression(), "Schema",
                        null, Constants.SchemaPriority.Schema);
                }

                position += 100;
            }
        }

        // Recursively records complex types found on property types, using the element type so
        // collections of complex types are also found.
        void LoadComplexTypes(IEdmProperty prop)
        {
            var complexType = prop.Type.Definition.AsElementType() as IEdmComplexType;
            if (complexType != null)
            {
                // A type already recorded stops the recursion, which also ends self-referencing or
                // cyclic type graphs.
                if (!complexTypes.Add(complexType))
                {
                    return;
                }

                if (prop.Type.IsCollection())
                {
                    complexCollectionTypes.Add(complexType);
                }

                MoreLinq.MoreEnumerable.ForEach(complexType.Properties(), LoadComplexTypes);
            }
        }
    }



    private void AddEdmAnnotation(EdmModel model, CollectedAnnotation collected)
    {
    }

    private async Task LoadStoredAnnotationsAsync(EdmModel model, bool extendModel)
    {
        logger.Info("Schema: Loading custom annotations");

        var queryOptions = new QueryOption[]
        {
            new TopOption(int.MaxValue),
            new FilterOption($"custom eq true")
        };
        var annotations = await requestService.SearchAllAsync<schemaAnnotation>(GraphPath.Annotations,
            options: queryOptions, flow: ExecutionFlow.Admin);

        var terms = GetCollectedTerms();

        foreach (var item in annotations)
        {
            IEdmVocabularyAnnotatable targetElement = null;

            if (item.objectType == "cyverex.graph.propertyAnnotation" || item.objectType == "cyverex.graph.navigationPropertyAnnotation")
            {
                var parts = item.target.Split("/");
                var model1 = model.FindDeclaredType(parts?.FirstOrDefault());
                targetElement = (model1 as IEdmStructuredType)?.Properties().FirstOrDefault(a => a.Name.Equals(parts.Last(), StringComparison.OrdinalIgnoreCase));
            }
            else if (item.objectType == "cyverex.graph.typeAnnotation")
            {
                targetElement = model.FindDeclaredType(item.target);
            }
            else if (item.objectType == "cyverex.graph.operationAnnotation")
            {
                targetElement = model.SchemaElements.OfType<IEdmOperation>().FirstOrDefault(a =>
                    a.GetAnnotationTarget(item.qualifier) == item.target);
            }

            if (targetElement == null)
            {
                continue;
            }

            foreach (var annotationValue in item.Properties)
            {
                if (annotationValue.Value == null)
                {
                    continue;
                }

                var term = terms.FirstOrDefault(t => t.ValueName == annotationValue.Key);

                if (term == null)
                {
                    continue;
                }

                var expression = annotationValue.Value.GetAnnotationExpression();
                if (expression == null)
                {
                    continue;
                }

                var collected = AddAnnotation(targetElement, term.NativeTerm.FullName(), expression, item.source, item.qualifier, item.priority);

                if (extendModel && collected != null)
                {
                    logger.Info($"Schema: adding custom annotation: {collected}");
                    AddEdmAnnotation(model, collected);
                }
            }
        }
    }

    /// <summary>
    /// Equality over source, term, qualifier and target; priority is left out so CacheAnnotation
    /// can merge priorities for the same annotation.
    /// </summary>
    private class CollectedAnnotationComparer : IEqualityComparer<CollectedAnnotation>
    {
        public bool Equals(CollectedAnnotation x, CollectedAnnotation y)
        {
            return x.Source == y.Source &&
                   x.Term == y.Term &&
                   x.Qualifier == y.Qualifier &&
                   x.Target == y.Target;
        }

        public int GetHashCode([DisallowNull] CollectedAnnotation obj)
        {
            // Hashes exactly the four members Equals compares, keeping equal annotations in the
            // same bucket.
            return HashCode.Combine(obj.Source, obj.Term, obj.Qualifier, obj.Target);
        }
    }
}
