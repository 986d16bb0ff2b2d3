/*
 * Holds three constant string keys named for rule, group and extension collections.
 */
namespace Cyverex.Api.Core.Caching
{
  internal static class CacheKeys
  {
    internal const string AllRules = "AllRules";

    internal const string AllGroups = "AllGroups";

    internal const string AllExtensions = "AllExtensions";
  }
}
