/*
 * Runs a requested set of Active Directory health checks and returns one result per test.
 * InvokeAsync reads the test list from the workflow context, waits for a domain controller and
 * reports any discovery errors, then looks up each test by name. A test runs either dcdiag.exe or
 * a best-practices scan through a PowerShell module extracted from embedded resources. A failing
 * test becomes a failure result, so the remaining tests still run, and all results are returned
 * together in a HealthCheckActionResult.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Utils;
using EnsureThat;
using log4net;

namespace Cyverex.Agent.ForestRecovery;

public class CheckActiveDirectoryHealth : AgentAction
{
    private readonly IPowerShellEngine powerShell;
    private readonly ICommandLineExecutor cmdLine;
    private readonly IDcDiscoverService dcDiscoverService;
    /// <summary>
    /// Maps a test name to its runner, which receives the name and the test's argument array. The
    /// dictionary uses the default ordinal comparer, so "DcDiag" would not match "dcdiag".
    /// </summary>
    private readonly Dictionary<string, Func<string, string[], Task<HealthCheckTestResult>>> tests;

    public CheckActiveDirectoryHealth(ILog log, ICommandLineExecutor cmdLine, IPowerShellEngine powerShell,
        IDcDiscoverService dcDiscoverService) : base(log)
    {
        this.powerShell = powerShell;
        this.cmdLine = cmdLine;
        this.dcDiscoverService = dcDiscoverService;
        tests = new Dictionary<string, Func<string, string[], Task<HealthCheckTestResult>>>
        {
            ["dcdiag"] = InvokeDcDiagAsync,
            ["bpa"] = InvokeBpaAsync
        };
    }

    public override AgentOp AgentOp => AgentOp.CheckADHealth;

    public override string Name => Cyverex.Agent.ForestRecovery.Resources.Actions.ActionName_CheckADHealth;

    /// <summary>
    /// Tests is the only workflow argument this action reads.
    /// </summary>
    public override IEnumerable<string> ArgumentNames => new[]
    {
        nameof(WorkflowContext.Tests)
    };

    public override async Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context)
    {
        var ctx = parameters as WorkflowContext;
        // A parameter that is not a WorkflowContext, or a null or empty test list, ends the action
        // as a success with no results.
        if (ctx == null || ctx.Tests?.Any() != true)
        {
            _log.Warn("No tests to run are specified");
            return ActionResult.GenericSuccess;
        }

        // Discovery errors are only reported; the tests below run regardless.
        var dcResult = await dcDiscoverService.WaitForDCAvailableAsync(string.Empty, context, CancellationToken);
        if (dcResult.Errors.Any())
            foreach (var e in dcResult.Errors)
                context.Report(e, Severity.Error);

        var results = new List<HealthCheckTestResult>();
        foreach (var test in ctx?.Tests!)
        {
            HealthCheckTestResult? result = null;
            try
            {
                // A null or unregistered name throws here, so the catch below records a failure
                // result for that test.
                if (test.name == null
                    || !tests.TryGetValue(test.name, out var func)
                    || func == null)
                    throw new InvalidOperationException(string.Format(Cyverex.Agent.ForestRecovery.Resources.Errors.UpdateAvailableRIDPoolOverflowFailure,
                        test.name ?? "null"));

                _log.Info($"Running test {test.name} Arg count: {test.args?.Count()}");
                result = await func(test.name, test.args!);
            }
            catch(Exception ex)
            {
                _log.Error($"Failed to execute test {test.name}", ex);
                // The test name here may be null when the requested name was null.
                result = new() { test = test.name };
                result.executionResult = ExecutionResult.failure;
                result.errors = new[]
                {
                    ex.ToExecutionError()
                };
            }
            // This check only skips a runner that returned null.
            if (result != null)
                results.Add(result);
        }

        return new HealthCheckActionResult(results);
    }

    #region private methods
    private Task<HealthCheckTestResult> InvokeDcDiagAsync(string testName, string[] args)
    {
        // Builds the full path to dcdiag.exe inside the system directory.
        var path = Path.GetFullPath("dcdiag.exe", Environment.SystemDirectory);
        // A single argument without a leading slash is taken as a test name, so ["Replications"]
        // becomes ["/test:Replications"]. This writes into the caller's array. Arguments starting
        // with "/" and lists of several arguments are passed through unchanged.
        if (args?.Any() == true && args.Length == 1 && !args.First().StartsWith("/"))
            args[0] = "/test:" + args[0];
        try
        {
            var result = cmdLine.Run(path, 300, args);
            _log.Debug($"Dcdiag test {string.Join(" ",args??new string[0])} output: {result}");
            if (!string.IsNullOrEmpty(result))
            {
                var lines = result.Split("\r\n");
                // The output is split on CRLF, and the search stops at the first line that
                // contains any of the three markers, ignoring case.
                var idx = Array.FindIndex(lines, a => a.Contains("error:", StringComparison.OrdinalIgnoreCase) 
                    || a.Contains("return value = ", StringComparison.OrdinalIgnoreCase) 
                    || a.Contains("failed test:", StringComparison.OrdinalIgnoreCase));
                if (idx != -1)
                {
                    // The message joins the matched line and every line after it with single
                    // spaces, after trimming whitespace and then leading dots. For example, "
                    // ....Failed test: X" followed by "  done." gives "Failed test: X done.".
                    var error = new ExecutionError{ code = string.Empty, message = string.Join(" ", lines.Skip(idx).Select(a => a.Trim().TrimStart('.'))) };
                    return Task.FromResult(new HealthCheckTestResult
                    {
                        test = testName,
                        executionResult = ExecutionResult.failure,
                        message = result,
                        errors = new[] { error }
                    });
                }
            }
            // Empty output, or output with no marker, counts as a success, and the raw output is
            // kept as the message.
            return Task.FromResult(new HealthCheckTestResult { test = testName, executionResult = ExecutionResult.success, message = result });

        }
        catch(Exception ex)
        {
            return Task.FromResult(new HealthCheckTestResult
            {
                test = testName,
                executionResult = ExecutionResult.failure,
                errors = new[] { ex.ToExecutionError() }
            });
        }
    }

    /// <summary>
    /// Copies the embedded resource PSScripts/&lt;module&gt;.psm1 into a folder named after the
    /// module, under a new GUID-named directory in TEMP. It returns that folder so the module can
    /// be imported by path. Each call creates a fresh directory.
    /// </summary>
    internal string ExtractModule(string module)
    {
        var tempPath = Environment.GetEnvironmentVariable("TEMP");
        var dir = Path.Combine(tempPath, Guid.NewGuid().ToString(), module);
        Directory.CreateDirectory(dir);
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using var sw = File.CreateText(Path.Combine(dir, module + ".psm1"));
        using Stream stream = assembly.GetResourceStream("PSScripts/" + module + ".psm1");
        // If the resource is missing, this throws before CopyTo is reached. The empty .psm1 file
        // has already been created at that point.
        EnsureArg.IsNotNull(stream, "Embedded resource $" + module + ".psm1");
        stream.CopyTo(sw.BaseStream);
        return dir;
    }

    private async Task<HealthCheckTestResult> InvokeBpaAsync(string module, string[] args)
    {
        try
        {
            var psPath = ExtractModule("Bpa");
            // The script suppresses progress output, enables the debug stream, imports the module
            // from the extracted folder and runs Test-BpaADHealth.
            var psResults = await powerShell.InvokePSScriptAsync<System.Management.Automation.PSObject[]>(
              $$"""
                    $ProgressPreference='SilentlyContinue'
                    $DebugPreference='Continue'
                    import-module '{{psPath}}'
                    Test-BpaADHealth
                """, true);
            _log.Debug($"Update Zone Delegation result {psResults}");
            // Any exception thrown here is caught below and reported as a bpa failure.
            powerShell.ThrowOnLastError();
            // Each returned object becomes a BpaResult by reading properties by name. A missing
            // property or a null value leaves that field null. Category and Compliance are kept
            // only when they are strings, while every other field is converted with ToString. A
            // null script result leaves bpaResults null.
            var results = psResults?.Select(a => new BpaResult
            {
                Category = a.Properties["Category"]?.Value as string,
                Compliance = a.Properties["Compliance"]?.Value as string,
                ComputerName = a.Properties["ComputerName"]?.Value?.ToString(),
                Excluded = a.Properties["Excluded"]?.Value?.ToString(),
                Help = a.Properties["Help"]?.Value?.ToString(),
                Impact = a.Properties["Impact"]?.Value?.ToString(),
                ModelId = a.Properties["ModelId"]?.Value?.ToString(),
                NeutralCategory = a.Properties["NeutralCategory"]?.Value?.ToString(),
                NeutralSeverity = a.Properties["NeutralSeverity"]?.Value?.ToString(),
                Problem = a.Properties["Problem"]?.Value?.ToString(),
                Resolution = a.Properties["Resolution"]?.Value?.ToString(),
                ResultId = a.Properties["ResultId"]?.Value?.ToString(),
                ResultNumber = a.Properties["ResultNumber"]?.Value?.ToString(),
                RuleId = a.Properties["RuleId"]?.Value?.ToString(),
                Severity = a.Properties["Severity"]?.Value?.ToString(),
                Source = a.Properties["Source"]?.Value?.ToString(),
                SubModelId = a.Properties["SubModelId"]?.Value?.ToString(),
                Title = a.Properties["Title"]?.Value?.ToString()
            }).ToArray();
            return new HealthCheckTestResult
            {
                test = "bpa",
                executionResult = ExecutionResult.success,
                bpaResults = results
            };
        }
        catch (Exception ex)
        {
            return new HealthCheckTestResult
            {
                test = "bpa",
                executionResult = ExecutionResult.failure,
                errors = new[] { ex.ToExecutionError() }
            };
        }
    }

    #endregion
}
