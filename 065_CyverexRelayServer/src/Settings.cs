namespace Cyverex.RelayServer;

public class Settings
{
    public string[] Keys { get; } = Array.Empty<string>();
}
