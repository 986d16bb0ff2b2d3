/*
 * Holds an HTTP method and a path as plain settable strings.
 */
namespace Cyverex.ServiceManager.Provider.Contracts;

public class HttpRequestData
{
    public string Method { get; set; }
    public string Path { get; set; }
}
