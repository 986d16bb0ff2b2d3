/*
 * Builds dashed lower-case identifiers from PascalCase type names by joining each capitalized word
 * with a dash.
 */
using System.Text.RegularExpressions;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Base;

public class IdTools
{
	public static string GetDashedId(string className, bool skipLastWord = true)
	{
		var words = Regex.Matches(className, "([A-Z][a-z]+)").Cast<Match>().Select(m => m.Value.ToLowerInvariant());
		if (skipLastWord)
		{
			// Drops the final word, so "ActionButton" gives "action".
			words = words.Take(words.Count()-1);
		}
		return string.Join("-", words);
	}
}
