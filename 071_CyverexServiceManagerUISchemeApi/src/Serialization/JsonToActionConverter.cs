/*
 * Reads UIAction JSON polymorphically. On first use, it scans UIAction's assembly for concrete
 * direct subclasses and instantiates each one to read its Id. It maps each Id to its type,
 * ignoring case. ReadJson loads the object, picks the type from the JSON "Id" value, creates an
 * instance, and lets the serializer fill in the properties. Writing is not supported.
 */
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyverex.ServiceManager.UIScheme.Api.Serialization
{
	internal class JsonToActionConverter : JsonConverter
	{
		private static Dictionary<string, System.Type> componentTypes;
		static JsonToActionConverter()
		{
			// Only types whose BaseType is exactly UIAction are registered, so deeper subclasses
			// are skipped. Each needs a parameterless constructor and a non-blank Id. Two Ids
			// differing only in case make Add throw, which fails the type initializer.
			componentTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
			var types = typeof(UIAction).Assembly.
				GetTypes().
				Where((t) => t.BaseType == typeof(UIAction) && !t.IsAbstract);

			foreach (var type in types)
			{
				if (!(Activator.CreateInstance(type) is UIAction component) || string.IsNullOrWhiteSpace(component.Id))
					throw new InvalidProgramException("Failed to load ui schema from type " + type.Name);

				componentTypes.Add(component.Id, type);
			}
		}

		public override bool CanConvert(System.Type objectType)
		{
			// Returns true for UIAction itself and for types it derives from, such as object.
			// Concrete action subclasses return false.
			return objectType.IsAssignableFrom(typeof(UIAction));
		}

		public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
		{
			var jObject = JObject.Load(reader);

			// Create target object based on JObject
			var target = Create(objectType, jObject);

			// Populate the object properties
			serializer.Populate(jObject.CreateReader(), target);

			return target;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		private UIAction Create(System.Type objectType, JObject jObject)
		{
			// The lookup ignores case, so "id" or "ID" also match. If the property is missing,
			// uiId is null and ToString throws before the JsonSerializationException is reached.
			var uiId = jObject.GetValue("Id", StringComparison.InvariantCultureIgnoreCase);
			if (componentTypes.TryGetValue(uiId.ToString(), out var schemeType))
				return Activator.CreateInstance(schemeType) as UIAction;

			throw new JsonSerializationException("Failed to create component instance, id: " + uiId.ToString());
		}
	}
}
