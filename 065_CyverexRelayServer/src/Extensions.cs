namespace Cyverex.RelayServer;

public static class Extensions
{
    public static string GetHeader(this HttpRequest request, string header)
    {
        return request.Headers.TryGetValue(header, out var value) ? value.FirstOrDefault() ?? "" : "";
    }
}
