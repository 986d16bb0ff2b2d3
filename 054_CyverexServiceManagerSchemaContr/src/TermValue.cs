namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// A value with it's term
/// </summary>
public class TermValue
{
	/// <summary>
	/// Gets the declaring term for this value
	/// </summary>
	public Term Term { get; set; }

	/// <summary>
	/// The value
	/// </summary>
	public object Value { get; set; }

	/// <summary>
	/// Stringifies this
	/// </summary>
	/// <returns>A string</returns>
	public override string ToString()
		=> $"Term: {Term.FullName} Value: {Value}";
}
