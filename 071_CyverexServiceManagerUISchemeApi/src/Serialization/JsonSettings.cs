/*
 * Builds one Newtonsoft settings object in the static constructor and exposes it as UIScheme for
 * every JSON response here. It writes camelCase property and enum names, omits nulls, ignores
 * unknown members when reading, indents output, and adds the component, action and graph-object
 * converters.
 */
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.UIScheme.Api.Serialization
{
	class JsonSettings
	{
		private static readonly JsonSerializerSettings defaultSettings;
		static JsonSettings()
		{
			defaultSettings = new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				MissingMemberHandling = MissingMemberHandling.Ignore,
				ContractResolver = new CamelCasePropertyNamesContractResolver(),
				Formatting = Formatting.Indented,
				Converters = new List<JsonConverter>
				{
					new JsonToUIComponentConverter(),
					new JsonToActionConverter(),
					new StringEnumConverter { NamingStrategy = new CamelCaseNamingStrategy() },
					new GraphObjectWriteConverter()
				}
			};

			// Every caller shares this one instance, so changing it changes serialization for all
			// controllers.
			UIScheme = defaultSettings;
		}
		public static JsonSerializerSettings UIScheme { get; private set; }
	}
}
