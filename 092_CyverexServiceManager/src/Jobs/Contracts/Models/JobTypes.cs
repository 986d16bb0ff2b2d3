using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using MoreLinq;
using System.Linq.Expressions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Jobs.Contracts.Models;
public static class JobDataKey
{
	/// <summary>
	/// These keys are public static fields rather than constants, so any code can change them for
	/// every job at run time.
	/// </summary>
	public static string JobId = "JID";

	public static string JobInstanceId = "IID";

	public static string JobActions = "JA";

	public static string RuntimeStats = "RS";

	public static string ActionMessages = "AM";

	public static string LastMessage = "LM";
}

public class JobRunParams
{
	/// <summary>
	/// Verification is off by default, so a run executes its actions unless it is asked to verify
	/// them.
	/// </summary>
	public bool Verification { get; set; } = false;

	/// <summary>
	/// Represents the execution dependency tree of the running instance.
	/// It is the unique ancestor key for all actions in this instance.
	/// It may be passed to the called job in order to be used as
	/// ancestor recipient for the called job.
	/// <br><br> -------------- </br>
	/// Example: "1111-2222/3333-4444/5555-6666" that indicates the action
	/// reference to 5555-6666 is the action
	/// </summary>
	public string? ExecutionPath { get; set; }

	public string? InstanceId { get; set; }

	public string? InstanceName { get; set; }

	public IEnumerable<string>? LinkedObjects { get; set; }

	public GraphObject? Args { get; set; }

	public GraphObject? TargetObject { get; set; }

	public bool SkipChecks { get; set; }

	public ruleRunMode? RunMode { get; set; }
}
