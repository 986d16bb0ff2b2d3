/*
 * Holds display names for message parameters and turns alternating name/value arguments into the
 * keyValuePair arrays passed as parameters to the logging calls.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Logging.Contracts;

public static class MessageParams
{
	public const string InstanceId = "Instance ID";
	public const string HostName = "Host name";
	public const string OperatingMode = "Operating mode";
	public const string ProductVersion = "Product version";
	public const string WebUIVersion = "Web UI Version";
	public const string DatabaseVersion = "Database Version";
	public const string ServerInstance = "Server instance";
	public const string ServerVersion = "Server version";
	public const string DatabaseSize = "Database size";
	public const string Job = "Job";
	public const string JobId = "Job ID";
	public const string ExecutionId = "Execution ID";
	public const string Duration = "Duration";
	public const string ExecutionStatistics = "Execution statistics";
	public const string Error = "Error";

	public const string Message = "Message";
	public const string AlertingRule = "Alerting Rule";
	public const string AlertingRuleId = "Alerting Rule ID";
	public const string AlertID = "Alert ID";
	public const string AlertText = "Alert Text";
	public const string Action = "Action";
	public const string ActionId = "Action ID";
	public const string Agent = "Agent";
	public const string Task = "Task";
	public const string TaskId = "Task ID";
	public const string RecordId = "Record ID";
	public const string Size = "Size";
	public const string Source = "Source";
	public const string Destination = "Destination";

	public static keyValuePair[] Build(params object[] args)
	{
		// Null or empty input yields null, not an empty array.
		if (args == null || !args.Any())
			return null;

		var argsCount = args.Count();
		List<keyValuePair> parameters = new List<keyValuePair>();

		// Integer division drops an unpaired last element: Build("Job", "Backup", "Job ID", 7,
		// "Size") reads two pairs and yields {Job, Backup} and {Job ID, "7"}.
		for (var i = 0; i < argsCount / 2; i++)
		{
			// A name that is not a string becomes null through the as cast.
			var name = args[i * 2] as string;
			// Pairs whose value is null or whose ToString is empty are skipped; kept values are
			// stored as strings.
			if (!string.IsNullOrEmpty(args[i * 2 + 1]?.ToString()))

				parameters.Add(new keyValuePair()
				{
					name = name,
					value = args[i * 2 + 1]?.ToString()
				});
		}

		// When every pair was skipped the result is null as well.
		if (!parameters.Any())
			return null;

		return parameters.ToArray();
	}
}
