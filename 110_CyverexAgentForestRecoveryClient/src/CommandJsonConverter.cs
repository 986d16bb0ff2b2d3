/*
 * Reads an AgentCommand from JSON, picking a concrete subclass from the name property and then
 * filling it in with the serializer. After that, typed fields of some subclasses are copied into
 * auxData under fixed keys, and account/password or host/address lists become dictionaries. This
 * makes them available as named command parameters. Writing JSON is not supported.
 */
using System;
using log4net;
using Cyverex.Agent.ForestRecovery.Client.Models.Guardian;
using Cyverex.Agent.ForestRecovery.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyverex.Agent.ForestRecovery.Client;

public class CommandJsonConverter : JsonConverter
{
    private readonly ILog log;

    public CommandJsonConverter(ILog log)
    {
        this.log = log;
    }

    public override bool CanConvert(Type objectType)
    {
        // Matches the base type and every subclass, so the converter also runs when a specific
        // command type is requested.
        return objectType == typeof(AgentCommand) || objectType.IsSubclassOf(typeof(AgentCommand));
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType != JsonToken.StartObject)
        {
            // Any token other than an object, including JSON null, yields null.
            return null;
        }

        // The object is loaded into a JObject so its name can be inspected before the type is
        // chosen, and CreateReader then replays it for population.
        var jObject = JObject.Load(reader);
        AgentCommand result = null;
        var name = jObject.GetValue(nameof(AgentCommand.name), StringComparison.OrdinalIgnoreCase);
        // The key lookup ignores case but the switch compares values exactly, so "resetdcpassword"
        // falls through to the base AgentCommand. A name that is not a string also leaves result
        // null.
        if (name == null || name.Type == JTokenType.String)
        {
            switch (name?.ToString())
            {
                case nameof(AgentOp.ResetDCPassword):
                    result = new PasswordResetCommand();
                    break;
                case nameof(AgentOp.ResetTrustPassword):
                    result = new TrustResetCommand();
                    break;
                case nameof(AgentOp.AcessBackupStorages):
                    result = new AccessStoragesCommand();
                    break;
                case nameof(AgentOp.UpdateDNSDelegation):
                    result = new UpdateDnsDelegationCommand();
                    break;
              // This name comes from WorkflowSet rather than AgentOp.
              case nameof(WorkflowSet.CleanupAndUpdateDNS):
                    result = new DnsCleanupCommand();
                    break;
                case nameof(AgentOp.CopyBackup):
                    result = new BackupCopyCommand();
                    break;
                case nameof(AgentOp.CheckADHealth):
                    result = new CheckADHealthCommand();
                    break;
            }
        }

        log.Debug($"Reading command {name}");

        // A missing, unknown or non-string name deserializes as a plain AgentCommand, and no extra
        // auxData mapping is applied.
        if (result == null)
        {
            result = new AgentCommand();
        }

        serializer.Populate(jObject.CreateReader(), result);
        // Drops any "@odata.context" entry so that it is not passed on as a command parameter.
        result.auxData.Remove("@odata.context");
        
        if (result is PasswordResetCommand pc)
        {
            if (pc.controllerPassword != null)
            {
                result.auxData["DCPassword"] = pc.controllerPassword;
            }
            
            if (pc.otherControllersPasswords != null)
            {
                var dcMap = new Dictionary<string, string>();
                foreach (var accPwd in pc.otherControllersPasswords)
                {
                    // TryAdd keeps the first password for each account name; later duplicates only
                    // log a warning.
                    if (!dcMap.TryAdd(accPwd.accountName, accPwd.password))
                    {
                        log.Warn($"Duplicate DC pwd: {accPwd.accountName}");
                    }
                }

                result.auxData["AllDCPasswords"] = dcMap;
            }
        }
        else if (result is TrustResetCommand tc)
        {
            if (tc.trustPasswords != null)
            {
                var trusts = new Dictionary<string, string>();
                foreach (var accPwd in tc.trustPasswords)
                {
                    if (!trusts.TryAdd(accPwd.accountName, accPwd.password))
                    {
                        log.Warn($"Duplicate trust pwd: {accPwd.accountName}");
                    }
                }

                result.auxData["TrustPasswords"] = trusts;
            }
        }
        else if (result is UpdateDnsDelegationCommand ud)
        {
            // Arrays are copied only when they are non-empty, so an empty or missing array leaves
            // the key out of auxData.
            if (ud.zoneDelegations is { Length: > 0 })
            {
                result.auxData["DnsZoneDelegations"] = ud.zoneDelegations;
            }

            if (ud.restoredDnsServers is { Length: > 0 })
            {
                result.auxData["RestoredDnsServers"] = ud.restoredDnsServers;
            }
        }
        else if (result is AccessStoragesCommand am)
        {
            if (am.locations is { Length: > 0 })
            {
                result.auxData["BackupLocations"] = am.locations;
            }
        }
        else if (result is BackupCopyCommand cc)
        {
            // Each location is copied independently, so a command can carry only a source
            // location, only a target location, or both.
            if (cc.targetLocation != null)
            {
                result.auxData["TargetLocation"] = cc.targetLocation;
            }
            
            if (cc.sourceLocation != null)
            {
                result.auxData["SourceLocation"] = cc.sourceLocation;
            }
        }
        else if (result is DnsCleanupCommand dc)
        {
            if (dc.restoredControllers != null)
            {
                var dcMap = new Dictionary<string, string>();
                foreach (var accPwd in dc.restoredControllers)
                {
                    // Maps host name to IP address. If a host name repeats, its first address is
                    // kept and the later ones are logged.
                    if (!dcMap.TryAdd(accPwd.hostName, accPwd.ipAddress))
                    {
                        log.Warn($"Duplicate DC address: {accPwd.hostName}");
                    }
                }

                result.auxData["RestoredDCMap"] = dcMap;
            }
        }

        return result;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        // CanWrite is false, so the serializer uses its default writing and does not call this
        // method.
        throw new NotSupportedException();
    }

    public override bool CanWrite => false;
}
