/*
 * Models one trigger on a table and, when created as new and CanCreateTrigger passes at command
 * time, turns it into a single CREATE TRIGGER statement through CreateModels; otherwise it yields
 * an empty sequence. Body is inserted verbatim after AS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Contracts;
using log4net;

namespace Cyverex.ServiceManager.Storage {
public class TriggerModeler : BaseModeler, ITriggerModeler {
	public TriggerModeler(ILog logger, DatabaseModeler databaseModeler, bool creation, bool upgrade, string tableName, string name, TriggerOperation operation, string body, int targetVersion, Func<bool> execCondition) : 
		base(databaseModeler, upgrade, logger, targetVersion, execCondition) {
		TableName = tableName;
		TriggerName = name;
		Body = body;
		Operation = operation;
		this.creation = creation;
		}

	public string TableName { get; }

	public string TriggerName { get; }

	public string Body { get; }

	public TriggerOperation Operation { get; }

	public override Task<IEnumerable<ModelingResult>> GetCommandsAsync() {
		var ret = Enumerable.Empty<ModelingResult>();
		if(creation && Database.Conditions.CanCreateTrigger(TriggerName,TableName)) {
			// Lists each enum value whose flag is set, upper-cased and comma-separated in
			// Enum.GetValues order, so flags named Insert and Update give INSERT, UPDATE.
			var ops = string.Join(", ", Enum.GetValues<TriggerOperation>()
				  .Where(a => Operation.HasFlag(a))
				  .Select(a => a.ToString().ToUpper()));
			var sql = $"CREATE TRIGGER [{TriggerName}] ON  [{TableName}] FOR {ops} AS {Body}";
			ret = CreateModels(sql, TableName);
			}
		return Task.FromResult(ret);
		}

	readonly bool creation = true;
	}
}
