/*
 * Reads and writes the JSON templates that seed the schema. Type and term templates come from
 * files resolved through the file system service and parsed by the injected serializer, then get
 * default namespaces and full names. Annotation templates are read from a file or an embedded
 * resource as raw JSON objects. Each object's kind is inferred from its target when no objectType
 * is given, and it is converted to a schemaAnnotation through the graph converter. Saves write
 * only the properties named by known terms, plus target and qualifier. The merging save re-reads
 * the file and combines annotations by target and qualifier under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Cyverex.ServiceManager.Schema;

/// <summary>Schema Template service.</summary>
public class SchemaTemplateService : ISchemaTemplateService
{
	private readonly ILog logger;
	private readonly IJsonSerializer serializer;
	private readonly IJsonGraphConverter jsonGraphConverter;
	private readonly IFileSystemService fileSystemService;
	/// <summary>
	/// This serializes the read-merge-write of the merging SaveAnnotations within one instance, so
	/// two concurrent merges do not overwrite each other's additions. The plain two-argument
	/// overload does not take it.
	/// </summary>
	private readonly object locker = new();
	/// <summary>
	/// These settings are shared by annotation reading and writing: camel-case names, enums as
	/// strings, nulls dropped, unknown members ignored, and each serialization error logged through
	/// the Error callback.
	/// </summary>
	private readonly JsonSerializerSettings jsonSettings;
	private readonly ISchema schema;
	private readonly ITermStore termStore;

	/// <summary>Initializes a new instance of the <see cref="SchemaTemplateService" /> class.</summary>
	/// <param name="serializer">The serializer.</param>
	/// <param name="jsonGraphConverter">The graph object conversion.</param>
	/// <param name="fileSystemService">The file system service.</param>
	/// <param name="logger">The logger.</param>
	/// <param name="schema">The schema.</param>
	/// <param name="termStore">The term store.</param>
	/// <param name="converters">Json converters.</param>
	public SchemaTemplateService(ILog logger, ISchema schema, ITermStore termStore, IJsonSerializer serializer, IJsonGraphConverter jsonGraphConverter, IFileSystemService fileSystemService, IFactory<JsonConverter> converters)
	{
		this.schema = schema;
		this.logger = logger;
		this.termStore = termStore;
		this.serializer = serializer;
		this.jsonGraphConverter = jsonGraphConverter;
		this.fileSystemService = fileSystemService;
		// The injected converters come first and StringEnumConverter is appended after them.
		var jsonConverters = new List<JsonConverter>(converters.GetInstances());
		jsonConverters.Add(new StringEnumConverter());
		jsonSettings = new JsonSerializerSettings
		{
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			TypeNameHandling = TypeNameHandling.None,
			Converters = jsonConverters,
			ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
			DateTimeZoneHandling = DateTimeZoneHandling.Utc,
			NullValueHandling = NullValueHandling.Ignore,
			MissingMemberHandling = MissingMemberHandling.Ignore,
			Formatting = Formatting.Indented,
			Error = (_, args) => logger.Error("Annotations serialization failed: " + args.ErrorContext?.Error?.Message)
		};
	}


	/// <summary>Loads type templates.</summary>
	/// <returns>The structured types.</returns>
	public structuredType[] LoadTypes()
	{
		var items = Load<structuredType[]>("SchemaTemplates/Types.json");
		items.ForEach(a =>
		{
			// Types with no namespace fall back to cyverex.graph before the full name is computed.
			a.@namespace ??= "cyverex.graph";
			// Example: name "incident" with no namespace gives "cyverex.graph.incident". An empty
			// name gives null.
			a.fullName = GetFullTypeName(a);
		});

		return items;
	}

	/// <summary>Loads terms.</summary>
	/// <returns>Schema terms.</returns>
	public schemaTerm[] LoadTerms()
	{
		var terms = Load<schemaTerm[]>("SchemaTemplates/Terms.json");
		terms.ForEach(a =>
		{
			// Unlike types, a term keeps any fullName it already has. Example: a term named status
			// with no namespace and no fullName gets the default namespace first, then fullName
			// "<that namespace>.status".
			a.@namespace ??= "cyverex.schema";
			a.fullName ??= $"{a.@namespace}.{a.name}";
		});
		return terms;
	}

	public void SaveAnnotations(IEnumerable<schemaAnnotation> annotations, string templatePath)
	{
		// The export list is case-insensitive and built from each term's ValueName. Target and
		// qualifier are added so that a saved entry can still be matched by MatchTarget on the
		// next merge.
		var propsToExport = Enumerable.ToHashSet(termStore.GetTerms().Select(a => a.ValueName), StringComparer.OrdinalIgnoreCase);
		propsToExport.Add("target");
		propsToExport.Add("qualifier");
		// Annotations are sorted by target. In each one, properties not on the list or empty by
		// IsEmptyValue are dropped, and target is sorted first, because false sorts before true
		// and OrderBy keeps the original order of the rest.
		var content = JsonConvert.SerializeObject(annotations
			.OrderBy(a => a.target)
			.Select(a => a.Properties.Where(p => propsToExport.Contains(p.Key) && !IsEmptyValue(p.Value)).OrderBy(p => p.Key != "target").ToDictionary(p => p.Key, p => p.Value))
			.ToList(), jsonSettings);
		File.WriteAllText(templatePath, content);
	}

	public void SaveAnnotations(IEnumerable<schemaAnnotation> annotations, string templatePath, bool replaceValues)
	{
		lock (locker)
		{
			// Passing false tolerates a missing file and starts with an empty list, so the first
			// merge creates the file.
			var localAnnotations = LoadAnnotations(templatePath, false);
			foreach (var annotation in annotations)
			{
				// Example: the file has {target: A, x: 1} and the incoming annotation is {target:
				// a, y: 2}, with both qualifiers null. They match, since the comparison ignores
				// case and treats two nulls as equal. With replaceValues the incoming one replaces
				// the stored one, so x is dropped; otherwise y is set on the stored one and x
				// stays. A repeated incoming target matches the one added earlier in this loop.
				var localAnnotation = localAnnotations.FirstOrDefault(l => MatchTarget(l, annotation));
				if (localAnnotation == null)
				{
					localAnnotations.Add(annotation);
				}
				else if (replaceValues)
				{
					localAnnotations.Remove(localAnnotation);
					localAnnotations.Add(annotation);
				}
				else
				{
					foreach (var prop in annotation)
					{
						localAnnotation.Set(prop.Key, prop.Value, false);
					}
				}
			}

			SaveAnnotations(localAnnotations, templatePath);
		}
	}

	public IEnumerable<schemaAnnotation> LoadAnnotations(string templatePath)
	{
		// The public overload requires the file: a missing path reaches File.ReadAllText, which
		// throws FileNotFoundException.
		return LoadAnnotations(templatePath, true);
	}

	private List<schemaAnnotation> LoadAnnotations(string templatePath, bool failIfMissing)
	{
		if (!File.Exists(templatePath) && !failIfMissing)
		{
			logger.Error("Schema: Unable to find annotations template file");
			return new List<schemaAnnotation>();
		}

		return DeserializeAnnotations(File.ReadAllText(templatePath));
	}

	public IEnumerable<schemaAnnotation> LoadResourceAnnotations(Assembly assembly, string resourceName)
	{
		var content = ResourceUtils.GetResourceAsString(assembly, resourceName);
		// If the resource text comes back null or empty, this logs the error and returns an empty
		// list instead of parsing.
		if (string.IsNullOrEmpty(content))
		{
			logger.Error("Schema: Unable to load annotations from " + resourceName + " Assembly: " + assembly?.FullName);
			return new List<schemaAnnotation>();
		}

		return DeserializeAnnotations(content);
	}

	private List<schemaAnnotation> DeserializeAnnotations(string content)
	{
		var items = new List<schemaAnnotation>();
		// The content must be a JSON array of objects. A JSON null literal gives null, which is
		// logged and returns an empty list.
		var annotations = JsonConvert.DeserializeObject<JObject[]>(content, jsonSettings);
		if (annotations == null)
		{
			logger.Error("Schema: Unable to load annotations template");
			return items;
		}

		foreach (var item in annotations)
		{
			// An explicit string objectType wins. Otherwise the kind is inferred from a string
			// target; without one, the default schema annotation type stays.
			var objectType = "cyverex.graph.schemaAnnotation";
			if (item.TryGetValue("objectType", out var token) && token.Type == JTokenType.String)
			{
				objectType = token.ToString();
			}
			else
			{
				if (item.TryGetValue("target", out var targetProperty) && targetProperty.Type == JTokenType.String)
				{
					var tname = targetProperty.ToString();
					// Example: "incident/assignee" has two parts, so it is a property annotation,
					// raised to navigation property if the schema resolves that property as a
					// navigation. "close(x)" is an operation annotation, and "incident" or a
					// three-part "a/b/c" becomes a type annotation.
					var tprops = tname.Split("/");
					if (tprops.Length == 2)
					{
						objectType = "cyverex.graph.propertyAnnotation";
						var type = schema.GetStructuredType(tprops.First());
						// An unknown type or property leaves the annotation as a plain property
						// annotation.
						if (type != null)
						{
							var prop = schema.GetProperty(type, tprops.Last());
							if (prop?.PropertyKind == EdmPropertyKind.Navigation)
							{
								objectType = "cyverex.graph.navigationPropertyAnnotation";
							}
						}
					}
					else if (tname.Contains("(") && tname.Contains(")"))
					{
						objectType = "cyverex.graph.operationAnnotation";
					}
					else
					{
						objectType = "cyverex.graph.typeAnnotation";
					}
				}
			}

			// Every loaded annotation starts with custom and effective set to false, whatever the
			// JSON holds.
			var annotation = new schemaAnnotation { custom = false, effective = false };
			annotation.Properties = jsonGraphConverter.ToGraphObject(item, objectType).Properties;
			annotation.SetObjectType(objectType);
			items.Add(annotation);
		}

		return items;
	}

	private int GetSaveOrder(schemaAnnotation annotation)
	{
		// Ranks by object type, ignoring case: type 0, property 1, navigation property 2, schema
		// operation 3, and anything else 100.
		var type = annotation.GetObjectType();
		var order = 100;
		if (type.Equals("cyverex.graph.typeAnnotation", StringComparison.OrdinalIgnoreCase))
		{
			order = 0;
		}
		else if (type.Equals("cyverex.graph.propertyAnnotation", StringComparison.OrdinalIgnoreCase))
		{
			order = 1;
		}
		else if (type.Equals("cyverex.graph.navigationPropertyAnnotation", StringComparison.OrdinalIgnoreCase))
		{
			order = 2;
		}
		else if (type.Equals("cyverex.graph.schemaOperation", StringComparison.OrdinalIgnoreCase))
		{
			order = 3;
		}

		return order;
	}

	private string GetFullTypeName(structuredType type)
	{
		// A null type is treated like an empty name and gives null.
		if (string.IsNullOrEmpty(type?.name))
		{
			return null;
		}

		return (type.@namespace ?? "cyverex.graph") + "." + type.name;
	}

	private static bool MatchTarget(schemaAnnotation left, schemaAnnotation right)
	{
		return string.Equals(left.target, right.target, StringComparison.OrdinalIgnoreCase) && string.Equals(left.qualifier, right.qualifier, StringComparison.OrdinalIgnoreCase);
	}

	private void ConvertDynamicProps(GraphObject entity)
	{
		// Raw JObject values and arrays of objects become graph objects with no type name; array
		// items that are not objects are dropped. Values that are already graph objects, or
		// collections of them, are descended into recursively.
		foreach (var name in entity.GetPropertyNames())
		{
			var value = entity.Get(name);
			if (value is JObject jObject)
			{
				entity.Set(name, jsonGraphConverter.ToGraphObject(jObject, null), false);
			}
			else if (value is JArray jArray)
			{
				entity.Set(name, jArray.OfType<JObject>().Select(item => jsonGraphConverter.ToGraphObject(item, null)).ToArray(), false);
			}
			else if (value is GraphObject go)
			{
				ConvertDynamicProps(go);
			}
			else if (value is IEnumerable<GraphObject> collection)
			{
				collection.ForEach(a => ConvertDynamicProps(a));
			}
		}
	}

	private T Load<T>(string fileName)
	{
		try
		{
			// A missing file logs a warning and returns default, which is null for the array types
			// loaded here. Read or parse failures are logged and rethrown unchanged.
			var path = fileSystemService.GetFullPath(fileName);
			if (!File.Exists(path))
			{
				logger.Warn($"Template file {fileName} not found");
				return default;
			}

			var content = File.ReadAllText(path);
			var result = serializer.Deserialize<T>(content);
			return result;
		}
		catch (Exception e)
		{
			logger.Warn($"Failed to load template file {fileName}", e);
			throw;
		}
	}

	internal static bool IsEmptyValue(object value)
	{
		// A value is empty if it is an empty GraphObject, or a GraphObject collection whose items
		// are all empty. An empty collection counts as empty because All is true for no items.
		// Null and scalar values are never empty.
		if (value is not GraphObject go || !go.IsEmpty())
		{
			if (value is IEnumerable<GraphObject> collection)
			{
				return collection.All(a => a.IsEmpty());
			}

			return false;
		}

		return true;
	}
}
