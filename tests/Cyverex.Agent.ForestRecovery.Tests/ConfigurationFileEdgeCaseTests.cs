using Cyverex.Agent.ForestRecovery.Common;
using Newtonsoft.Json.Linq;

namespace Cyverex.Agent.ForestRecovery.Tests;

public class ConfigurationFileEdgeCaseTests
{
    [Fact]
    public void A_setting_is_stored_into_an_empty_settings_file()
    {
        // the machine's own settings file, which ConfigurationFile writes when it exists, left empty
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings." + Environment.MachineName + ".json");
        File.WriteAllText(path, "");
        try
        {
            new ConfigurationFile(null!).Set("Agent", new { ServiceEndpoint = "https://service.contoso.example/" });

            var stored = JObject.Parse(File.ReadAllText(path));
            Assert.Equal("https://service.contoso.example/", (string?)stored["Agent"]?["ServiceEndpoint"]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
