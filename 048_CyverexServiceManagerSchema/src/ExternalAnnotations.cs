/*
 * Collects vocabulary annotations from two sources for the schema. LoadFromTemplates starts from
 * the template annotations and folds in an embedded JSON resource, merging each embedded entry
 * into an existing entry that has the same target. LoadFromXmlFiles parses an OData CSDL
 * annotations file against a reference model. It then rebuilds each annotation so that it points
 * at the reference model's own type, property or operation and at a term taken from the term
 * store. Entries that cannot be resolved are logged and dropped, so the result may be shorter than
 * the file.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Microsoft.OData.Edm.Validation;
using Microsoft.OData.Edm.Vocabularies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Cyverex.ServiceManager.Schema
{
	public class ExternalAnnotations : IExternalAnnotations
	{
		private readonly ILog logger;
		private readonly ITermStore termStore;
		private readonly IFileSystemService fileSystemService;
		private readonly ISchemaTemplateService templateService;

		public ExternalAnnotations(IFileSystemService fileSystemService, ISchemaTemplateService templateService, ITermStore termStore, ILog logger)
		{
			this.logger = logger;
			this.termStore = termStore;
			this.fileSystemService = fileSystemService;
			this.templateService = templateService;
		}

		public IEnumerable<schemaAnnotation> LoadFromTemplates(string templatePath)
		{
			var annotations = new List<schemaAnnotation>();
			annotations.AddRange(this.templateService.LoadAnnotations(templatePath));

			var embeddedAnnotations = new List<IEnumerable<schemaAnnotation>>()
			{
				this.templateService.LoadResourceAnnotations(Assembly.GetExecutingAssembly(), "SchemaTemplates/EmbeddedAnnotations.json")
			};

			foreach (var embeddedAnnotationData in embeddedAnnotations)
			{
				foreach (var annotation in embeddedAnnotationData)
				{
					// Targets are compared case-insensitively. The query is deferred, so it also
					// sees embedded entries added earlier in this loop.
					var targetAnnotations = annotations.Where(a => a.target.Equals(annotation.target, StringComparison.OrdinalIgnoreCase));
					// Entries of this object type must also match on qualifier, so two of them
					// with the same target but different qualifiers stay separate.
					if (annotation.objectType == "cyverex.graph.operationAnnotation")
					{
						targetAnnotations = targetAnnotations.Where(a =>
							string.Equals(a.qualifier, annotation.qualifier, StringComparison.OrdinalIgnoreCase));
					}
					// Only the first match is merged; any further matches are left unchanged.
					var targetAnnotation = targetAnnotations.FirstOrDefault();
					if (targetAnnotation != null)
					{
						targetAnnotation.Merge(annotation, true);
					}
					else
					{
						annotations.Add(annotation);
					}
				}
			}

			return annotations;
		}

		public IEnumerable<IEdmVocabularyAnnotation> LoadFromXmlFiles(IEdmModel referenceModel)
		{
			var items = new List<IEdmVocabularyAnnotation>();

			var graphAnnotationsPath = this.fileSystemService.GetFullPath("SchemaTemplates/ODataAnnotations.xml");
			// A missing file gives an empty list, not an error.
			if (!System.IO.File.Exists(graphAnnotationsPath))
			{
				return items;
			}

			using var textReader = new System.IO.StreamReader(graphAnnotationsPath);
			using (var reader = XmlReader.Create(textReader))
			{
				// Parsing against referenceModel lets the file refer to its elements. Any parse
				// error aborts the whole load, with the messages joined by "; ".
				if (!CsdlReader.TryParse(reader, new[] { referenceModel }, out var targetModel, out var errors))
				{
					throw new InvalidOperationException(string.Join("; ", errors));
				}

				if (targetModel == null)
				{
					return items;
				}

				var annotations = targetModel.VocabularyAnnotations;

				foreach (var annotation in annotations)
				{
					var term = annotation.Term.FullName();
					// The term is looked up again by full name, so the stored definition replaces
					// the parsed one. Unknown terms are logged and skipped.
					var termDefinition = this.termStore.FindNativeTerm(term);
					if (termDefinition == null)
					{
						this.logger.WarnFormat("Term is not found: {0} Location: {1}", term, annotation.Target.Location());
						continue;
					}

					var value = annotation.Value;
					if (value == null)
					{
						logger.WarnFormat("Empty annotation value. Term: {0} Location: {1}", term, annotation.Target.Location());
						continue;
					}

					if (annotation.Target is IEdmType edmType)
					{
						var actualTypeName = edmType.FullTypeName();
						var actualEdmType = referenceModel.FindDeclaredType(actualTypeName);
						// The type is not declared in the reference model. Its name may encode a
						// collection-bound action, which is tried before giving up.
						if (actualEdmType == null)
						{
							if (actualTypeName != null)
							{
								var boundOperation = TryParseCollectionAction(actualTypeName, referenceModel);
								if (boundOperation != null)
								{
									items.Add(CreateActionAnnotation(referenceModel, boundOperation, termDefinition, value, annotation.Qualifier));
									continue;
								}
							}

							this.logger.WarnFormat("Type is not found: {0}", actualTypeName);
							continue;
						}

						items.Add(new EdmVocabularyAnnotation(actualEdmType, termDefinition, annotation.Qualifier, value));
					}
					else if (annotation.Target is IEdmProperty edmProperty)
					{
						// A property the parser could not resolve is logged at info level and
						// skipped.
						if (edmProperty.IsBad())
						{
							logger.Info("Unresolved annotation property: " + edmProperty.DeclaringType?.FullTypeName() + "/" + edmProperty.Name);
							continue;
						}

						var actualTargetType = edmProperty.DeclaringType?.FullTypeName();
						var qualifier = annotation.Qualifier;

						// Example: with target "NS.Derived/Name" on a property declared on NS.Base
						// and no qualifier, the extracted value "NS.Derived" becomes the
						// qualifier.
						var extractedActualTargetType = ExtractRealTargetType(annotation);
						if (!string.IsNullOrEmpty(extractedActualTargetType) && !actualTargetType.Equals(extractedActualTargetType) && !extractedActualTargetType.Equals(qualifier))
						{
							this.logger.WarnFormat($"Wrong qualifier. Expected: '{extractedActualTargetType}' Actual: '{qualifier}' Location: {annotation.Location()}");
							qualifier = extractedActualTargetType;
						}

						items.Add(new EdmVocabularyAnnotation(edmProperty, termDefinition, qualifier, value));
					}
					else if (annotation.Target is IEdmOperation operation)
					{
						var qualifier = annotation.Qualifier;

						items.Add(CreateActionAnnotation(referenceModel, operation, termDefinition, value, qualifier));
					}
					else
					{
						logger.Warn("Annotation target is not supoorted.");
						continue;
					}
				}

				return items;
			}
		}

		private IEdmVocabularyAnnotation CreateActionAnnotation(IEdmModel targetModel, IEdmOperation operation, IEdmTerm term, IEdmExpression targetValue, string qualifier)
		{
			// A bound operation is looked up by name and by the type of its first (binding)
			// parameter. An unbound one is looked up by name alone. In both cases the first match
			// is used.
			if (operation.IsBound)
			{
				var boundType = operation.Parameters.FirstOrDefault().Type.Definition;
				if (boundType != null)
				{
					operation = targetModel.FindDeclaredBoundOperations(operation.FullName(), boundType)?.FirstOrDefault();
				}
			}
			else
			{
				operation = targetModel.FindDeclaredOperations(operation.FullName())?.FirstOrDefault();
			}
			var builder = new EdmVocabularyAnnotation(operation, term, qualifier, targetValue);
			return builder;
		}

		private IEdmOperation TryParseCollectionAction(string typeName, IEdmModel targetModel)
		{
			// Example: "NS.act(Collection(NS.Item))" splits into "NS.act", "Collection",
			// "NS.Item", "", "". The binding is rebuilt as "Collection(NS.Item)" and compared with
			// each candidate's first parameter type.
			var parts = typeName.Split('(', ')');
			// Fewer than three parts means the name has no parenthesised binding.
			if (parts.Length < 3)
			{
				return null;
			}

			var operations = targetModel.FindOperations(parts.First()).ToArray();
			if (!operations.Any())
			{
				return null;
			}

			// Only collection bindings are handled here.
			if (parts[1] != "Collection")
			{
				return null;
			}

			var binding = parts[1] + "(" + parts[2] + ")";
			return operations.FirstOrDefault(item => item.Parameters.First().Type.Definition.FullTypeName() == binding);
		}

		private string ExtractRealTargetType(IEdmVocabularyAnnotation annotation)
		{
			// Reads the raw target path through a chain of reflected members. It returns the part
			// before the first '/', or null when that value is not a string.
			var context = annotation.GetReflectionValue("annotationsContext");
			var annotations = context.GetReflectionValue("Annotations");
			var target = annotations.GetReflectionValue("Target") as string;

			return target?.Split('/').First();
		}
	}
}
