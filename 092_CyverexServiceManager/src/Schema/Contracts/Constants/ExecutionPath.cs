/*
 * Parses slash-separated GUID strings into a normalized path with its depth, segments and last id.
 * Parsing stops at the first segment that is not a GUID, so only the leading valid run is kept.
 */
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Schema.Contracts.Constants;
public class ExecutionPath
{
	public ExecutionPath()
	{
		Depth = 0;
		Path = null;
	}
	public ExecutionPath(string path)
	{
		if (!string.IsNullOrEmpty(path))
		{
			// Example: "g1/xyz/g2" keeps only g1, giving Depth 1. Guids are rewritten in their
			// standard lowercase hyphenated form.
			IEnumerable<Guid> source = (from id in path.Split("/", StringSplitOptions.RemoveEmptyEntries)
										select Guid.TryParse(id, out var result) ? result : Guid.Empty).TakeWhile((Guid c) => c != Guid.Empty);
			if (source.Any())
			{
				LastId = source.Last();
			}
			IEnumerable<string> enumerable = from c in source
												select c.ToString();
			Path = string.Join("/", enumerable);
			Depth = enumerable.Count();
			Segments = enumerable?.ToArray();
		}
		else
		{
			Segments = Array.Empty<string>();
		}
	}
	/// <summary>
	/// Appends id to the valid prefix of parentPath. Everything is set only when id parses as a
	/// Guid.
	/// </summary>
	public ExecutionPath(string parentPath, string id)
	{
		if (Guid.TryParse(id, out var result))
		{
			LastId = result;
			if (!string.IsNullOrEmpty(parentPath))
			{
				IEnumerable<string> segments = from c in (from dl in parentPath.Split("/", StringSplitOptions.RemoveEmptyEntries)
															select Guid.TryParse(dl, out var parsed) ? parsed : Guid.Empty).TakeWhile((Guid c) => c != Guid.Empty)
												select c.ToString();
				Path = string.Join("/", string.Join("/", segments), result);
				Depth = segments.Count() + 1;
				Segments = segments.Append(result.ToString()).ToArray();
				return;
			}
			Path = result.ToString();
			Depth = 1;
			Segments = new string[1] { result.ToString() };
		}
	}
	public Guid? LastId { get; set; }
	public string Path { get; set; }
	public int Depth { get; set; }
	public string[] Segments { get; }

	public static ExecutionPath Build(params string[] ids)
	{
		if (ids == null || !ids.Any())
		{
			return new ExecutionPath
			{
				Path = null,
				Depth = 0
			};
		}
		// Uses StringSplitOptions.None, so an empty piece, such as one from a leading slash,
		// parses as Guid.Empty and ends the path.
		IEnumerable<string> enumerable = ids.SelectMany((string c) => c.Split("/", StringSplitOptions.None))
			.Select((string id) => Guid.TryParse(id, out var result) ? result : Guid.Empty)
			.TakeWhile((Guid c) => c != Guid.Empty)
			.Select((Guid c) => c.ToString());

		return new ExecutionPath
		{
			Path = string.Join("/", enumerable),
			Depth = enumerable.Count()
		};
	}
}
