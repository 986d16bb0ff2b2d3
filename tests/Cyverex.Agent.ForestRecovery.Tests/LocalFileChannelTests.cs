using Cyverex.Agent.ForestRecovery.Client;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// The local channel takes its commands from the json files in DropDir.
/// </summary>
public class LocalFileChannelTests
{
    [Fact]
    public async Task A_malformed_command_file_does_not_hold_back_the_next_one()
    {
        using var host = new AgentHost();
        var channel = Assert.IsType<LocalFileChannel>(host.Services.GetRequiredService<ICommunicationChannel>());
        channel.DropDirPath = Path.Combine(host.WorkDir, "DropDir");
        Directory.CreateDirectory(channel.DropDirPath);
        File.WriteAllText(Path.Combine(channel.DropDirPath, "first.json"), "");
        File.WriteAllText(Path.Combine(channel.DropDirPath, "second.json"), "");
        // the file the folder lists first is the malformed one, the other a command
        var files = Directory.EnumerateFiles(channel.DropDirPath, "*.json").ToArray();
        File.WriteAllText(files[0], "this is no command");
        File.WriteAllText(files[1], "{\"name\":\"Echo2\",\"EchoString2\":\"x\"}");

        var command = await channel.GetCommandAsync();

        Assert.NotNull(command);
        Assert.Equal(files[1], command.Id);
    }
}
