/*
 * Builds a case-insensitive registry of vocabulary terms, indexed both by full name and by short
 * name. Terms come from the built-in Core and AlternateKeys vocabulary models, from XML vocabulary
 * files, and from persisted template terms. Load must run before any lookup. It caches external
 * terms first, so a template term whose full name already exists is skipped. External terms are
 * kept only when their short name is one of the string constants declared on ShortTerms.
 * GetTermValue resolves an annotation to a registered term, and for two Capabilities annotations
 * it reads one record property into a short term instead.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Xml;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Microsoft.OData.Edm.Validation;
using Microsoft.OData.Edm.Vocabularies;
using Microsoft.OData.Edm.Vocabularies.Community.V1;
using Microsoft.OData.Edm.Vocabularies.V1;
using static MoreLinq.Extensions.ForEachExtension;

namespace Cyverex.ServiceManager.Schema.Vocabularies;

internal sealed class TermStore : ITermStore
{
    private readonly ILog logger;
    private readonly IFileSystemService fileSystemService;
    private readonly ISchemaElementBuilder elementBuilder;
    private readonly ISchemaIdGenerator idGenerator;
    /// <summary>
    /// Holds the values of the string constants on ShortTerms; this is the allow-list for external
    /// terms.
    /// </summary>
    private readonly HashSet<string> usedShortTermNames;
    private readonly ConcurrentDictionary<string, Term> terms = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Term> shortTerms = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records full names already logged as ignored, so each one is reported only once.
    /// </summary>
    private readonly HashSet<string> ignoredTermNames = new();

    public TermStore(ILog logger, IFileSystemService fileSystemService, ISchemaElementBuilder elementBuilder, 
        ISchemaIdGenerator idGenerator)
    {
        EnsureArg.IsNotNull(logger, nameof(logger));

        this.logger = logger;
        this.fileSystemService = fileSystemService;
        this.elementBuilder = elementBuilder;
        this.idGenerator = idGenerator;

        var termNamesType = typeof(ShortTerms);

        // Reflection reads each public static field's value rather than its name, and OfType drops
        // any field whose value is not a string.
        usedShortTermNames = termNamesType
            .GetFields()
            .Select(a => a.Name)
            .Select(a => termNamesType.InvokeMember(
                a,
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.GetField,
                null,
                null,
                null
            ))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public void Load(schemaTerm[] templateTerms)
    {
        // The order matters: XML and built-in terms are cached first, so they win over template
        // terms with the same full name.
        LoadXmlTerms();

        foreach (var term in templateTerms)
        {
            CreateTerm(term);
        }
    }

    public IEnumerable<Term> GetTerms() => terms.Values.ToArray();

    public IEdmTerm? FindNativeTerm(string termName)
    {
        return FindTerm(termName)?.NativeTerm;
    }

    public bool IsTermName(string termName)
    {
        return FindTerm(termName) != null;
    }

    public Term? FindTerm(string termName)
    {
        if (string.IsNullOrEmpty(termName))
        {
            return null;
        }

        // The short-name index is checked first, so a name present in both indexes resolves
        // through its short name. Null or empty names return null before this point.
        if (!shortTerms.TryGetValue(termName, out var term))
        {
            terms.TryGetValue(termName, out term);
        }

        return term;
    }

    public TermValue? GetTermValue(IEdmVocabularyAnnotation? annotation)
    {
        // Terms whose type is a type definition never produce a value. A null annotation gets past
        // this check, misses in FindTerm, and then returns null from TranslateAnnotation.
        if (annotation?.Term.Type.Definition.TypeKind == EdmTypeKind.TypeDefinition)
        {
            return null;
        }
        
        var term = FindTerm(annotation?.Term.FullName()!);

        if (term != null)
        {
            return new TermValue
            {
                Term = term,
                Value = annotation!.GetSchemaAnnotationValue()
            };
        }

        return TranslateAnnotation(annotation);
    }

    private void LoadXmlTerms()
    {
        var models = new List<IEdmModel>
        {
            CoreVocabularyModel.Instance,
            AlternateKeysVocabularyModel.Instance
        };

        var fileNames = fileSystemService.TryEnumFiles("Vocabularies", "*.xml");

        // When no vocabulary files are found the method returns early, so the built-in Core and
        // AlternateKeys terms are not cached either.
        if (fileNames == null || !fileNames.Any())
        {
            logger.Error("Vocabularies were not found");

            return;
        }

        foreach (var f in fileNames)
        {
            using var sr = new StreamReader(f);
            using var xr = XmlReader.Create(sr);

            if (!CsdlReader.TryParse(xr, true, out var model, out var errors))
            {
                // A file that fails to parse throws and aborts Load, and terms from the remaining
                // files are then never cached.
                throw new InvalidOperationException(string.Join("; ", errors));
            }

            models.Add(model);
        }

        // Terms are taken in list order: Core, AlternateKeys, then each file in enumeration order.
        // The first term with a given full name wins.
        models.SelectMany(m => m.SchemaElements.OfType<IEdmTerm>())
            .ForEach(t => CreateExternalTerm(t));
    }

    private void CreateExternalTerm(IEdmTerm term)
    {
        var fullName = term.FullName();

        if (string.IsNullOrEmpty(fullName))
        {
            logger.Warn($"Unresolved term type: {term.FullName()}");
            
            return;
        }

        if (FindTerm(fullName) != null)
        {
            // Overridden
            return;
        }

        var shortName = TermNames.GetShortName(fullName);

        if (!usedShortTermNames.Contains(shortName))
        {
            if (ignoredTermNames.Add(fullName))
            {
                logger.Info($"Schema: ignored term: {term.FullName()}");
            }
            
            return;
        }
        
        // The term's type is copied through the element builder, and a term whose type cannot be
        // copied is dropped without a log entry.
        var type = elementBuilder.CopyType(term.Type);

        if (type == null)
        {
            return;
        }

        var persistentTerm = new schemaTerm
        {
            id = idGenerator.Create(term.Namespace, term.Name),
            name = term.Name,
            @namespace = term.Namespace,
            type = term.Type?.FullName(),
            appliesTo = term.AppliesTo?.Split(" ")?.ToArray()
        };

        var t = new Term
        {
            // IEdmTerm does not preserve AppliesTo (string) do not use InheritedTerm
            NativeTerm = new EdmTerm(term.Namespace, term.Name, type, term.AppliesTo, term.DefaultValue),
            ValueName = shortName,
            FullName = fullName,
            PersistentTerm = persistentTerm,
        };

        CacheTerm(t);
    }

    private void CreateTerm(schemaTerm persistentTerm)
    {
        var term = new EdmTerm(
            persistentTerm.@namespace ?? "cyverex.schema",
            persistentTerm.name!,
            elementBuilder.GetTypeReference(persistentTerm.type)
        );

        var fullName = term.FullName();

        if (string.IsNullOrEmpty(fullName))
        {
            logger.Warn($"Unresolved term type: {term.FullName()}");
            
            return;
        }

        if (FindTerm(fullName) != null)
        {
            // Overridden
            return;
        }

        // An id is generated only when missing, and it is written back onto the caller's persisted
        // term object.
        persistentTerm.id ??= idGenerator.Create(term.Namespace, term.Name);

        var t = new Term
        {
            NativeTerm = term,
            ValueName = persistentTerm.name!,
            FullName = fullName,
            PersistentTerm = persistentTerm,
        };

        CacheTerm(t);
    }

    private void CacheTerm(Term term)
    {
        // Annotation types are extended before the term is indexed. TryAdd keeps the first entry
        // for a key, so a later term whose short name collides is reachable only through its full
        // name.
        elementBuilder.ExtendAnnotationTypes(term);
        terms.TryAdd(term.FullName, term);
        shortTerms.TryAdd(term.ValueName, term);
    }

    private TermValue? TranslateAnnotation(IEdmVocabularyAnnotation? annotation)
    {
        // Each entry maps a Capabilities term's full name to a pair: the record property to read
        // and the short term that receives the value. For example, a ChangeTracking annotation
        // with the record {Supported: true} yields a value for ShortTerms.ChangeTrackingSupported
        // taken from "Supported".
        var map = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            {
                "Org.OData.Capabilities.V1.DeepInsertSupport",
                new Tuple<string, string>("Supported", ShortTerms.DeepInsertSupported)
            },
            {
                "Org.OData.Capabilities.V1.ChangeTracking",
                new Tuple<string, string>("Supported", ShortTerms.ChangeTrackingSupported)
            }
        };

        if (annotation == null || !map.TryGetValue(annotation.Term.FullName(), out var tp))
        {
            return null;
        }

        // Only record-shaped annotation values, seen here as GraphObject, can be translated, and
        // any other value shape yields null.
        if (annotation.GetSchemaAnnotationValue() is not GraphObject values)
        {
            return null;
        }

        var term = FindTerm(tp.Item2);

        if (term == null)
        {
            return null;
        }

        var val = values?.Get(tp.Item1);

        // A missing property in the record yields no term value rather than a null value.
        if (val == null)
        {
            return null;
        }

        return new TermValue
        {
            Term = term,
            Value = val
        };
    }
}
