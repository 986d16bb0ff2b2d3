/*
 * Reads UIComponent JSON polymorphically. On first use, it scans the assembly holding the UIScheme
 * ServiceCollectionExtension for concrete direct subclasses of UIComponent and instantiates each
 * one to read its UIID. It maps each UIID to its type, ignoring case. ReadJson loads the object,
 * creates the type named by its "UIID" value, and lets the serializer populate it. Writing is not
 * supported.
 */
using Cyverex.ServiceManager.UIScheme.Core;
using Cyverex.ServiceManager.UIScheme.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyverex.ServiceManager.UIScheme.Api.Serialization
{
	internal class JsonToUIComponentConverter : JsonConverter
	{
		private static Dictionary<string, System.Type> componentTypes;
		static JsonToUIComponentConverter()
		{
			// Types that derive from UIComponent only indirectly are not registered. Any type
			// lacking a parameterless constructor or a non-blank UIID, or repeating another UIID
			// regardless of case, fails the static constructor.
			componentTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
			var types = typeof(ServiceCollectionExtension).Assembly.
				GetTypes().
				Where((t) => t.BaseType == typeof(UIComponent) && !t.IsAbstract);

			foreach (var type in types)
			{
				if (!(Activator.CreateInstance(type) is UIComponent component) || string.IsNullOrWhiteSpace(component.UIID))
					throw new InvalidProgramException("Failed to load ui schema from type " + type.Name);

				componentTypes.Add(component.UIID, type);
			}
		}

		public override bool CanConvert(System.Type objectType)
		{
			// Returns true for UIComponent and its base types, and false for concrete component
			// types.
			return objectType.IsAssignableFrom(typeof(UIComponent));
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

		private UIComponent Create(System.Type objectType, JObject jObject)
		{
			// The JSON property name is matched ignoring case. A missing UIID leaves uiId null, so
			// ToString throws rather than the exception below.
			var uiId = jObject.GetValue("UIID", StringComparison.InvariantCultureIgnoreCase);
			if (componentTypes.TryGetValue(uiId.ToString(), out var schemeType))
				return Activator.CreateInstance(schemeType) as UIComponent;

			throw new JsonSerializationException("Failed to create component instance, id: " + uiId.ToString());
		}
	}
}
