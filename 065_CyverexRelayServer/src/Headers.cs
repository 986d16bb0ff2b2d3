namespace Cyverex.RelayServer;

public static class Headers
{
    public const string BackendID = "X-Inverting-Proxy-Backend-ID";
    public const string RequestID = "X-Inverting-Proxy-Request-ID";
    public const string ThroughRelay = "X-Through-Daltator-Relay";
    public const string MaxItems = "max-items";
}
