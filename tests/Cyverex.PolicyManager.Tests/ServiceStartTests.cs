using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace Cyverex.PolicyManager.Tests;

public class ServiceStartTests
{
    private static string Exe => Path.GetFullPath(typeof(ServiceStartTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "PolicyManagerExe").Value!);

    [Fact]
    public async Task Console_switch_runs_the_service_until_Enter_and_logs_its_start()
    {
        var psi = new ProcessStartInfo("mono", $"\"{Exe}\" /console")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using var process = Process.Start(psi)!;
        var line = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal("Daltator Administration Service is running. Press Enter to stop.", line);

        await process.StandardInput.WriteLineAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(0, process.ExitCode);

        // the log folder sits under the machine's common application data (/usr/share on Linux, for Mono and .NET alike); lines carry the process id
        var log = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyverex Software", "AdminAssistant", "Logs", "DebugLog.log")).Where(l => l.Contains($" {process.Id} ")).ToList();
        Assert.Contains(log, l => l.EndsWith("INFO Daltator Administration Service started "));
        Assert.Contains(log, l => l.EndsWith("INFO Daltator Administration Service stopped "));
    }
}
