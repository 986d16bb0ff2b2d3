using System.Collections;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts.Models;
using Cyverex.ServiceManager.PowerShell.Host;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Tests.Storage;
using Xunit;

namespace Cyverex.ServiceManager.Tests.PowerShell;

public class PowerShellEdgeCaseTests
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(PowerShellEdgeCaseTests));

    /// <summary>
    /// A local session as ShellSessionFactory opens it (its initial scripts as functions, graph objects
    /// through PSGraphPropertyAdapter), less its execution policy setting, which fails off Windows.
    /// </summary>
    private static ShellSession LocalSession(IEnumerable<ShellScript>? scripts = null)
    {
        var state = InitialSessionState.CreateDefault();
        state.Types.Add(new SessionStateTypeEntry(new TypeData(typeof(PSGraphObject)) { TypeAdapter = typeof(PSGraphPropertyAdapter) }, false));
        if (scripts != null)
        {
            state.Commands.Add(scripts.Select(item => new SessionStateFunctionEntry(item.Id, item.Text)));
        }
        var runspace = RunspaceFactory.CreateRunspace(new ShellHost(Log, new PSObject(new HostPrivateData())), state);
        runspace.Open();
        return new ShellSession(runspace, new PowerShellSettings(), Log, null);
    }

    private static async Task<string> RunFlagScriptAsync(IDictionary<string, object> parameters)
    {
        var script = new ShellScript("Setup", "function Get-Flag { param([bool]$Flag, $Name) \"flag=$Flag name-is-null=$($null -eq $Name)\" }");
        var factory = FakeOf<IShellSessionFactory>.Create((method, args) =>
            method.Name == nameof(IShellSessionFactory.CreateAsync) && args.Length == 1
                ? Task.FromResult<IShellSession>(LocalSession((IEnumerable<ShellScript>)args[0]!))
                : null);
        var engine = new ScriptEngine(factory, Log);
        await engine.AddScriptAsync(script);

        var output = await engine.ExecuteScriptAsync("Setup", "Get-Flag", parameters);

        return (string)Assert.Single(output).BaseObject;
    }

    [Fact]
    public async Task ScriptEngine_PassesABoolArgument_AsABoolean()
    {
        Assert.Equal("flag=True name-is-null=True", await RunFlagScriptAsync(new Dictionary<string, object> { ["Flag"] = true }));
    }

    [Fact]
    public async Task ScriptEngine_PassesANullArgument_AsNull()
    {
        Assert.Equal("flag=False name-is-null=True", await RunFlagScriptAsync(new Dictionary<string, object> { ["Name"] = null! }));
    }

    private static IShellObject Wrapped(string name, object value)
    {
        var obj = new PSObject();
        obj.Members.Add(new PSNoteProperty(name, value));
        return ShellObject.FromObject(obj);
    }

    [Fact]
    public void ShellObject_ListOfMixedItems_IsReadAsTheirValues()
    {
        var shellObject = Wrapped("items", new PSObject(new ArrayList { 1, "two" }));

        Assert.Equal(new object[] { 1, "two" }, (Array)shellObject.GetValue("items"));
    }

    [Fact]
    public void ShellObject_NestedObject_IsReadAsAShellObject()
    {
        var inner = new PSObject();
        inner.Members.Add(new PSNoteProperty("state", "running"));
        var shellObject = Wrapped("runState", inner);

        Assert.Equal("running", shellObject.GetShellObject("runState")?.GetValue<string>("state"));
    }

    [Fact]
    public void ShellSession_OnARunspacePool_HasAnId()
    {
        using var pool = RunspaceFactory.CreateRunspacePool();
        using var session = new ShellSession(pool, new PowerShellSettings(), Log, null);

        Assert.Equal(0, session.Id);
    }

    [Fact]
    public void GraphObject_PropertySetToNullByAScript_StaysNull_WhenTheRecordIsReloaded()
    {
        var stored = new GraphObject(new Dictionary<string, object> { ["name"] = "Old name", ["mail"] = "old@contoso.example" });
        var requests = FakeOf<IRequestService>.Create((method, args) =>
            method.Name == nameof(IRequestService.TryGetAsync) && "users('1')".Equals(args[0]) ? Task.FromResult(stored) : null);
        // the factory hands its request service and schema to the property adapter
        _ = new ShellSessionFactory(Log, null!, null!, requests, FakeOf<ISchema>.Create((_, _) => null), null!);
        var user = new GraphObject(new Dictionary<string, object> { ["objectPath"] = "users('1')", ["name"] = "Old name" });
        using var session = LocalSession();
        session.SetVariable("user", new PSGraphObject(user));

        var output = session.InvokePipeScript("$user.name = $null; $null = $user.mail; \"name=[$($user.name)] mail=[$($user.mail)]\"");

        Assert.Equal("name=[] mail=[old@contoso.example]", (string)Assert.Single(output).BaseObject);
    }
}
