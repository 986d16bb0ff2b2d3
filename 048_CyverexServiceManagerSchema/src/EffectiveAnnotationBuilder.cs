/*
 * Collects vocabulary annotations from an OData EDM model into entries, reading the model through
 * the injected schema. Each entry is keyed case-insensitively by the annotation's target string.
 * The type builders each create a fresh dictionary and visited set, then hand both to
 * BuildEffectiveAnnotations, which walks a type, its properties and the complex types those
 * properties use. Entries are filled first-come, one value per term, so a type visited earlier
 * keeps its value when a later type yields the same target and term; the requested type is always
 * visited before its derived types. Bound operations are gathered separately in
 * BuildActionAnnotations, keyed also by qualifier.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Schema
{
  [Obsolete]
  sealed class EffectiveAnnotationBuilder : IEffectiveAnnotationBuilder
  {
    private readonly ILog logger;
    private readonly ISchema schema;

    public EffectiveAnnotationBuilder(ILog logger, ISchema schema)
    {
      EnsureArg.IsNotNull(logger, nameof(logger));
      EnsureArg.IsNotNull(schema, nameof(schema));

      this.logger = logger;
      this.schema = schema;
    }

    public IEnumerable<annotation> BuildAnnotations(IEdmVocabularyAnnotatable type)
    {
      Dictionary<string, annotation> result = new(StringComparer.OrdinalIgnoreCase);
      // With a null term every term is taken, and the visited set is local to this call, so
      // repeated calls do not affect each other.
      BuildEffectiveAnnotations(type, new(), result, null, false);
      return result.Values;
    }

    /// <summary>
    /// Derived types share the visited set with the base type, so a complex type reached from
    /// several of them is walked only once.
    /// </summary>
    public IEnumerable<annotation> BuildAnnotations(IEdmStructuredType type, bool includeDerived, string term = null)
    {
      Dictionary<string, annotation> result = new(StringComparer.OrdinalIgnoreCase);
      HashSet<IEdmVocabularyAnnotatable> handled = new();

      BuildEffectiveAnnotations(type as IEdmVocabularyAnnotatable, handled, result, term, false);

      if (includeDerived == true)
        foreach (var derived in schema.GetTypeHierarchy(type, true).Where(item => item != type))
          BuildEffectiveAnnotations(derived as IEdmVocabularyAnnotatable, handled, result, term, false);

      return result.Values;
    }

    /// <summary>
    /// Same walk as BuildAnnotations but with propsOnly set: annotations placed directly on types
    /// are skipped, only property annotations are collected, and complex property types are not
    /// followed.
    /// </summary>
    public IEnumerable<annotation> BuildPropertiesAnnotations(IEdmStructuredType type, bool includeDerived, string term = null)
    {
      Dictionary<string, annotation> result = new(StringComparer.OrdinalIgnoreCase);
      HashSet<IEdmVocabularyAnnotatable> handled = new();

      BuildEffectiveAnnotations(type as IEdmVocabularyAnnotatable, handled, result, term, true);

      if (includeDerived == true)
        foreach (var derived in schema.GetTypeHierarchy(type, true).Where(item => item != type))
          BuildEffectiveAnnotations(derived as IEdmVocabularyAnnotatable, handled, result, term, true);

      return result.Values;
    }

    /// <summary>
    /// The visited check stops endless recursion, for example a complex type whose property refers
    /// back to it, and it prevents repeated work when a type is reached by several paths.
    /// </summary>
    void BuildEffectiveAnnotations(IEdmVocabularyAnnotatable type, HashSet<IEdmVocabularyAnnotatable> handled, Dictionary<string, annotation> result, string term, bool propsOnly)
    {
      if (handled.Contains(type))
        return;

      handled.Add(type);

      // A structured type passes this test only when propsOnly is false, because it is not an
      // IEdmProperty.
      if (!propsOnly || type is IEdmProperty)
        foreach (var annotation in schema.GetAnnotations(type).SelectMany(a => a))
        {
          if (term != null && annotation.Term.FullName() != term)
            continue;

          var key = GetAnnotationTarget(annotation);

          if (key == null)
            continue;

          var value = annotation.GetValue();

          if (value == null)
            continue;

          // On a structured type, a qualified annotation applies only when the qualifier equals
          // that type's full name; for example, qualifier NS.Order is kept on NS.Order but skipped
          // on NS.Invoice.
          if (annotation.Qualifier != null && type is IEdmStructuredType typed && typed.FullTypeName() != annotation.Qualifier)
            continue;

          // The entry's short key is the target's bare name, while its dictionary key is the full
          // target string.
          if (!result.TryGetValue(key, out var existing))
            result.Add(key, existing = new annotation()
            {
              key = GetAnnotationShortKey(annotation),
              target = key
            });

          // Later values with a term already present for this target are dropped.
          if (!existing.annotations.Any(item => item.term == value.term))
            existing.annotations.Add(value);
        }

      if (!(type is IEdmStructuredType structured))
        return;

      foreach (var subject in schema.GetProperties(structured))
      {
        var elementType = subject.Type.Definition.AsElementType();

        // The check elementType != type avoids re-entering the current type; derived complex types
        // are walked before the declared one, always with propsOnly false.
        if (propsOnly == false && elementType is IEdmComplexType && elementType != type)
        {
          foreach (var derived in schema.GetTypeHierarchy(elementType as IEdmComplexType, true).Where(item => item != structured))
            BuildEffectiveAnnotations(derived as IEdmVocabularyAnnotatable, handled, result, term, false);

          BuildEffectiveAnnotations(elementType as IEdmVocabularyAnnotatable, handled, result, term, false);
        }

        foreach (var annotation in schema.GetAnnotations(subject).SelectMany(_ => _))
        {
          if (term != null && annotation.Term.FullName() != term)
            continue;

          // Property annotations use the looser MatchQualifier test instead of the exact name
          // match used for types.
          if (annotation.Qualifier != null && MatchQualifier(structured, annotation.Qualifier) == false)
            continue;

          var key = GetAnnotationTarget(annotation);

          if (key == null)
            continue;

          var value = annotation.GetValue();

          if (value == null)
            continue;

          // Same first-wins rule per term as for type annotations, written here as an early
          // continue.
          if (!result.TryGetValue(key, out var anno))
            result.Add(key, anno = new()
            {
              key = GetAnnotationShortKey(annotation),
              target = key
            });
          else if (anno.annotations.Any(item => item.term == value.term))
            continue;

          anno.annotations.Add(value);
        }
      }
    }
    
    /// <summary>
    /// Unlike the type walk, this uses no visited set or term filter and appends values without a
    /// per-term check, so one entry may hold several values with the same term.
    /// </summary>
    public IEnumerable<annotation> BuildActionAnnotations(IEdmType type, bool collection)
    {
      Dictionary<string, annotation> result = new(StringComparer.OrdinalIgnoreCase);

      foreach (var operation in schema.GetBoundOperations(type, collection).SelectMany(item => item))
        foreach (var annotation in schema.GetAnnotations(operation).SelectMany(a => a))
        {
          var key = GetAnnotationTarget(annotation);

          if (key == null)
            continue;

          var value = annotation.GetValue();

          if (value == null)
            continue;

          if (annotation.Qualifier != null && MatchQualifier(type, annotation.Qualifier) == false)
            continue;

          annotation existing = null;
          // A qualified annotation gets its own entry: target T with qualifier NS.Order is indexed
          // as "T/NS.Order", beside the unqualified "T" entry that has the same short key and
          // target.
          var index = annotation.Qualifier == null ? key : string.Join("/", key, annotation.Qualifier);

          if (!result.TryGetValue(index, out existing))
            result.Add(index, existing = new annotation()
            {
              key = GetAnnotationShortKey(annotation),
              target = key
            });

          existing.annotations.Add(value);
        }

      return result.Values;
    }

    /// <summary>
    /// True when the qualifier names no structured type the schema knows, names the given type
    /// itself, or names a type whose hierarchy from GetTypeHierarchy contains the given type; a
    /// null qualifier gives false.
    /// </summary>
    public bool MatchQualifier(IEdmType type, string qualifier)
    {
      if (qualifier == null)
        return false;

      var st = schema.GetStructuredType(qualifier);

      return st == null || st == type || schema.GetTypeHierarchy(st, true).Contains(type);
    }

    /// <summary>
    /// A schema type, property or operation target yields its bare name; any other target logs a
    /// warning and yields null.
    /// </summary>
    string GetAnnotationShortKey(IEdmVocabularyAnnotation edmAnnotation)
    {
      return edmAnnotation.Target switch
      {
        IEdmSchemaType t => t.Name,
        IEdmProperty p => p.Name,
        IEdmOperation o => o.Name,
        _ => LogUnknownTarget(),
      };

      string LogUnknownTarget()
      {
        logger.WarnFormat("Unsupporeted target: {0}", edmAnnotation.Target);
        return null;
      }
    }

    /// <summary>
    /// The full target string comes from the GetTarget extension; a null result is logged here, and
    /// every caller then skips the annotation.
    /// </summary>
    string GetAnnotationTarget(IEdmVocabularyAnnotation edmAnnotation)
    {
      string result = edmAnnotation.GetTarget();

      if (result == null)
        logger.WarnFormat("Unsupported target: {0}", edmAnnotation.Target);

      return result;
    }
  }
}
