using System.Collections;
using System.Management.Automation;
using Cyverex.ServiceManager.Office365.Exchange;
using Cyverex.ServiceManager.Office365.Exchange.Exceptions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Office365;

/// <summary>
/// The Exchange shell session runs a command as a one-step pipeline on the shell session and hands
/// back its objects; a shell parse error is not retried and comes back as a service error.
/// </summary>
public class ExchangeSessionTests
{
    private static (ExchangeSession session, List<PipelineCommand[]> runs) Create(Func<IShellObject[]> answer)
    {
        var runs = new List<PipelineCommand[]>();
        var shell = FakeOf<IShellSession>.Create((method, args) =>
        {
            if (method.Name == nameof(IShellSession.IsValid))
            {
                return true;
            }
            if (method.Name == nameof(IShellSession.InvokePipeCommand) && args[0] is IEnumerable<PipelineCommand> commands)
            {
                runs.Add(commands.ToArray());
                return answer();
            }
            return null;
        });
        return (new ExchangeSession(LogManager.GetLogger(typeof(ExchangeSessionTests)), shell, () => { }, () => Task.FromResult(shell)), runs);
    }

    [Fact]
    public async Task Command_RunsAsOnePipelineStepWithItsParameters_AndReturnsTheShellObjects()
    {
        var mailbox = FakeOf<IShellObject>.Create((m, a) => null);
        var (session, runs) = Create(() => new[] { mailbox });

        var result = await session.InvokeAsync("Get-Mailbox", new Hashtable { ["Identity"] = "ann" });

        Assert.Same(mailbox, Assert.Single(result));
        var step = Assert.Single(Assert.Single(runs));
        Assert.Equal("Get-Mailbox", step.Command);
        Assert.Equal("ann", step.Parameters["Identity"]);
    }

    [Fact]
    public async Task ShellParseError_IsNotRetried_AndComesBackAsAServiceError()
    {
        var (session, runs) = Create(() => throw new ParseException("unexpected token"));

        var error = await Assert.ThrowsAsync<ExchangeServiceException>(() => session.InvokeAsync("Get-Mailbox", new Hashtable()));

        Assert.IsType<ParseException>(error.InnerException);
        Assert.Single(runs);
    }
}
