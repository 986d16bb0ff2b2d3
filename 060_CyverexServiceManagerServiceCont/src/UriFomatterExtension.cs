/*
 * Wraps portal URLs from the formatter in HTML anchor tags whose text is the given details. Media
 * and stream links use the media URL, property and typed links use the object URL, and action
 * links use the graph action URL. Most of these links open in a new tab through target "_blank".
 */
namespace Cyverex.ServiceManager.Service.Contracts
{
	public static class UriFomatterExtension
	{
		public static string BuildMediaReference(this IPortalUriFormatter formatter, string path, string details)
		{
			return $"<a target=\"_blank\" href=\"{formatter.FormatMediaUrl(path)}\">{details}</a>";
		}

		public static string BuildStreamReference(this IPortalUriFormatter formatter, string path, string details)
		{
			// Same as a media link, but it also marks the link type as application/octet-stream.
			return $"<a target=\"_blank\" href=\"{formatter.FormatMediaUrl(path)}\" type=\"{"application/octet-stream"}\">{details}</a>";
		}

		public static string BuildPropsReference(this IPortalUriFormatter formatter, string path, string details)
		{
			return $"<a target=\"_blank\" href=\"{formatter.FormatUrl(path)}\">{details}</a>";
		}

		public static string BuildTypedReference(this IPortalUriFormatter formatter, string path, string objectType, string details)
		{
			return $"<a target=\"_blank\" href=\"{formatter.FormatUrl(path, objectType)}\">{details}</a>";
		}

		public static string BuildTypedReference(this IPortalUriFormatter formatter, string path, string objectType, string details, RequestContext context, string target = null)
		{
			// With no target, the anchor gets no target attribute; for example, target "_self"
			// yields target="_self".
			return string.IsNullOrEmpty(target) ? $"<a href=\"{formatter.FormatUrl(path, objectType, context)}\">{details}</a>" : $"<a target=\"{target}\" href=\"{formatter.FormatUrl(path, objectType, context)}\">{details}</a>";
		}

		public static string BuildActionReference(this IPortalUriFormatter formatter, string path, string details)
		{
			return $"<a target=\"_blank\" href=\"{formatter.FormatGraphActionUrl(path)}\">{details}</a>";
		}				
	}
}
