using System.Collections.Concurrent;
using Cyverex.Plugins.Loader;
using Newtonsoft.Json;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Plugins;

public class PluginMonitorTests
{
    /// <summary>The host side of the plug-in's callback pipe.</summary>
    public class CallbackService
    {
        public BlockingCollection<string> Calls { get; } = new();

        public void Received(string text) => Calls.Add(text);
    }

    private static string EchoPluginBinary()
    {
        // tests/Cyverex.ServiceManager.Tests/bin/<config>/net10.0 -> tests/Cyverex.Plugins.EchoPlugin/bin/<config>/net10.0
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        var config = dir.Parent!.Name;
        var tests = dir.Parent.Parent!.Parent!.Parent!.FullName;
        var name = OperatingSystem.IsWindows() ? "Cyverex.Plugins.EchoPlugin.exe" : "Cyverex.Plugins.EchoPlugin";
        return Path.Combine(tests, "Cyverex.Plugins.EchoPlugin", "bin", config, "net10.0", name);
    }

    [Fact]
    public async Task Plugins_from_manifest_start_as_child_processes_and_answer_over_the_pipe()
    {
        var root = Directory.CreateTempSubdirectory("plugins");
        try
        {
            var manifest = Path.Combine(root.FullName, "manifest.json");
            File.WriteAllText(manifest, JsonConvert.SerializeObject(new
            {
                Version = "1.0",
                Interval = 3600,
                Plugins = new Dictionary<string, object>
                {
                    ["echo"] = new { Version = "1.0", TargetPath = "echo", Binary = EchoPluginBinary() },
                    // a plug-in whose program is missing fails alone
                    ["broken"] = new { Version = "1.0", TargetPath = "echo", Binary = "no-such-program" }
                }
            }));
            Directory.CreateDirectory(Path.Combine(root.FullName, "echo"));

            var callback = new CallbackService();
            using (var monitor = new PluginMonitor())
            {
                var plugin = monitor.ConfigurePlugin("echo");
                plugin.UsesCallbackService(callback);
                await monitor.StartPluginsAsync(manifest, root.FullName);

                await plugin.InvokeMethodAsync("Echo", "hello");

                Assert.True(callback.Calls.TryTake(out var answer, TimeSpan.FromSeconds(10)));
                Assert.Equal("hello from echo", answer);
            }
        }
        finally
        {
            root.Delete(true);
        }
    }
}
