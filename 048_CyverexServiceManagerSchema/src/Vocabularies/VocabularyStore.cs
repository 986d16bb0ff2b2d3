/*
 * Loads OData vocabulary models and indexes their terms for lookup by full or short name. Load
 * must run before GetTerms or FindTerm can return anything: it adds the built-in Core and
 * AlternateKeys models, parses each XML file under Vocabularies as CSDL, and only then fills both
 * case-insensitive term dictionaries.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using EnsureThat;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Microsoft.OData.Edm.Validation;
using Microsoft.OData.Edm.Vocabularies;
using Microsoft.OData.Edm.Vocabularies.Community.V1;
using Microsoft.OData.Edm.Vocabularies.V1;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Cyverex.ServiceManager.Schema.Vocabularies
{
  sealed class VocabularyStore : IVocabularyStore
  {
    readonly ILog logger;
    readonly IFileSystemService fileSystemService;
    readonly List<IEdmModel> models = new();
    readonly Dictionary<string, IEdmTerm> terms = new(System.StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, IEdmTerm> shortTerms = new(System.StringComparer.OrdinalIgnoreCase);

    public VocabularyStore(
      ILog logger,
      IFileSystemService fileSystemService)
    {
      EnsureArg.IsNotNull(logger, nameof(logger));

      this.logger = logger;
      this.fileSystemService = fileSystemService;
    }

    public void Load()
    {
      AddWellKnownModels();

      var files = fileSystemService.TryEnumFiles("Vocabularies", "*.xml");

      // When no files are found this returns before the indexing loop, leaving both term
      // dictionaries empty.
      if (files == null || !files.Any())
      {
        logger.Error("Vocabularies were not found");
        return;
      }

      foreach (var file in files)
        using (var tr = new StreamReader(file))
        using (var reader = XmlReader.Create(tr))
        {
          // A file that fails CSDL parsing aborts Load with all of its errors joined by "; ";
          // models parsed before it stay in the list.
          if (!CsdlReader.TryParse(reader, true, out var model, out var errors))
            throw new System.InvalidOperationException(string.Join("; ", errors));

          models.Add(model);
        }

      foreach (var model in models)
        foreach (var term in model.SchemaElements.OfType<IEdmTerm>())
        {
          // TryAdd keeps the first term seen per name, so built-in models, added first, win over
          // file terms with the same name, and earlier files win over later ones.
          terms.TryAdd(term.FullName(), term);
          shortTerms.TryAdd(term.Name, term);
        }
    }

    public IEnumerable<IEdmTerm> GetTerms() => terms.Values;

    void AddWellKnownModels()
    {
      models.Add(CoreVocabularyModel.Instance);
      models.Add(AlternateKeysVocabularyModel.Instance);
    }

    public IEdmTerm FindTerm(string quilifiedName)
    {
      if (string.IsNullOrEmpty(quilifiedName))
        return null;

      // The short-name table is tried first, so an argument equal to some term's Name resolves
      // there before the full-name table is consulted.
      if (!shortTerms.TryGetValue(quilifiedName, out var term))
        terms.TryGetValue(quilifiedName, out term);

      return term;
    }
  }
}
