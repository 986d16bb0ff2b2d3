using System.Reflection;
using Cyverex.Agent.ForestRecovery.Core.Contracts;

namespace Cyverex.Agent.ForestRecovery.Tests;

/// <summary>
/// The backup files check the agent runs before a restore: every required file of the backup is there, and each
/// file that the backup's metadata lists with a CRC32 still has it.
/// </summary>
public class BackupValidationTests
{
    [Fact]
    public async Task A_file_that_the_metadata_lists_but_the_backup_lacks_fails_the_check()
    {
        using var host = new AgentHost();
        var backup = Directory.CreateDirectory(Path.Combine(host.WorkDir, "backup")).FullName;
        var required = (string[])typeof(ValidateBackupFiles).GetField("RequiredBackupFiles", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        foreach (var name in required)
        {
            var path = Path.Combine(backup, name);
            Directory.CreateDirectory(name.EndsWith('\\') ? path : Path.GetDirectoryName(path)!);
            if (!name.EndsWith('\\'))
            {
                File.WriteAllText(path, "x");
            }
        }
        // the metadata lists the database log with its CRC32, and the backup holds no such file
        File.WriteAllText(Path.Combine(backup, "metadata.json"),
            """{ "Components": [ { "Name": "NTDS", "Files": [ { "Path": "Active Directory\\edb.log", "Crc32": 305419896 } ] } ] }""");

        var workflow = host.Workflow;
        workflow.Start(AgentHost.Command("v1", "ValidateBackupFiles", ("InstallationMediaPath", backup)));
        var result = await workflow.InvokeNextActionAsync(CancellationToken.None);

        Assert.Equal(ExecutionResult.failure, result.ExecutionResult);
        Assert.Single(result.Errors);
    }
}
