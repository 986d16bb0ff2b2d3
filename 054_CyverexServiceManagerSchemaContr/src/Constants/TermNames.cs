using Cyverex.ServiceManager.Common.Contracts;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
	/// <summary>
	/// Converts between full term names and short names ending in Annotation or ExternalAnnotation.
	/// </summary>
	public static class TermNames
	{
		/// <summary>
		/// ExternalAnnotation itself ends with Annotation, which decides the order of the checks
		/// below.
		/// </summary>
		private static readonly string genericPostfix = "Annotation";
		private static readonly string externalPostfix = "ExternalAnnotation";

		public const string OrgChangeTracking = "Org.OData.Capabilities.V1.ChangeTracking";
		
		public const string OrgUpdateRestrictions = "Org.OData.Capabilities.V1.UpdateRestrictions";

		public const string OrgCustomQueryOptions = "Org.OData.Capabilities.V1.CustomQueryOptions";

		public const string OrgDeepInsertSupport = "Org.OData.Capabilities.V1.DeepInsertSupport";

		/// <summary>
		/// Builds the short name for a term. "Cyverex.Schema.V1.Foo" gives the camelized "Foo" plus
		/// Annotation. "Org.OData.Core.V1.Description" keeps only its last segment, camelized, plus
		/// ExternalAnnotation.
		/// </summary>
		public static string GetShortName(string termName)
		{
			if (termName == null)
			{
				return null;
			}
			// A name already ending in either suffix is returned as is, so calling this twice
			// gives the same result.
			if (IsShortTermName(termName))
			{
				return termName;
			}
			var isPlatform = termName.StartsWith("Cyverex.Schema.V1");
			if (isPlatform)
			{
				// Skips the prefix and the dot after it. A platform name must therefore continue
				// past "Cyverex.Schema.V1." or Substring throws.
				termName = termName.Substring("Cyverex.Schema.V1".Length + 1);
			}
			else
			{
				var splitted = termName.Split('.');
				termName = splitted.LastOrDefault();
			}
			var postfix = isPlatform ? genericPostfix : externalPostfix;
			return termName.Replace(".", string.Empty).Camelize() + postfix;
		}

		public static bool IsShortTermName(string termValueName)
		{
			if (termValueName == null)
			{
				return false;
			}
			return termValueName.EndsWith(genericPostfix) || termValueName.EndsWith(externalPostfix);
		}

		public static string RemovePostfix(string termValueName)
		{
			if (termValueName == null)
			{
				return termValueName;
			}
			// ExternalAnnotation is checked first because it also ends with Annotation. Otherwise
			// "FooExternalAnnotation" would become "FooExternal".
			if (termValueName.EndsWith(externalPostfix))
			{
				return termValueName.Substring(0, termValueName.Length - externalPostfix.Length);
			}
			if (termValueName.EndsWith(genericPostfix))
			{
				return termValueName.Substring(0, termValueName.Length - genericPostfix.Length);
			}
			return termValueName;
		}
	}
}
