namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

/// <summary>
/// Client-side JavaScript formatters to apply on the values.
/// </summary>
public enum Formatters
{
	/// <summary>
	/// Names sent to client-side formatters; renaming one breaks the lookup.
	/// </summary>
	FileSize,
	Duration,
	Relativetime,
	FileTime,
	DateTime
}
