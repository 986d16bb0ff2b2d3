/*
 * Declares listing, reading and validating named HTML templates, and getting the default name.
 */
namespace Cyverex.ServiceManager.Reporting;

public interface IHtmlTemplates
{
	Task<string> GetDefaultNameAsync();
	Task<IEnumerable<string>> EnumAsync();
	Task<string> ReadAsync(string name);
	Task ValidateAsync(string name);
}
