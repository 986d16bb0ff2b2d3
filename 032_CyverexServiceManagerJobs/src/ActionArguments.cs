/*
 * Applies a shared set of named arguments to job action configurations. UpdateActions passes each
 * action to UpdateAction. UpdateAction keeps only the arguments that match a property of the
 * action's schema type and collects them in a GraphObject. It then round-trips that object through
 * the graph serializer into the action's CLR type and merges the result into the action. A key may
 * carry a type-name prefix, as in "x.y.retries", so that it applies only to actions whose type
 * that name is assignable from; prefixed arguments overwrite values already set, while bare ones
 * only fill unset properties.
 */
using System;
using System.Linq;
using System.Reflection;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;

namespace Cyverex.ServiceManager.Jobs
{
    public class ActionArguments : IActionArguments
    {
        private readonly ILog logger;

        private readonly ISchema schema;
        private readonly IRuntimeTypes runtimeTypes;
        private readonly IGraphSerializer serializer;

        public ActionArguments(ILog logger, ISchema schema, IRuntimeTypes runtimeTypes, IGraphSerializer serializer)
        {
            this.logger = logger;
            this.schema = schema;
            this.runtimeTypes = runtimeTypes;
            this.serializer = serializer;
        }

        public void UpdateActions(System.Collections.Generic.IEnumerable<actionConfig> actions, GraphObject args)
        {
            if (actions is not null && actions.Any() && args is not null)
            {
                foreach (var action in actions)
                {
                    try
                    {
                        UpdateAction(action, args);
                    }
                    catch (Exception e)
                    {
                        // A failure on one action is logged at Info level and the loop moves on,
                        // so the remaining actions are still updated.
                        logger.Info($"Failed to action {action.name} args", e);
                    }
                }
            }
        }

        public void UpdateAction(actionConfig action, GraphObject args)
        {
            var dict = new GraphObject();
            var ett = schema.GetStructuredType(action.GetObjectType());
            // Falls back to the action's own runtime type when the schema gives no CLR type; this
            // type drives both the prefix check and deserialization.
            var type = schema.GetClrType(action.GetObjectType()) ?? action.GetType();

            foreach (var arg in args)
            {
                bool hasObjectType = false;
                string key = arg.Key;

                if (key?.Contains(".") == true)
                {
                    // Everything before the last dot is the type name and the last part is the
                    // property: "a.b.timeout" gives type "a.b" and key "timeout".
                    var parts = key.Split(".");
                    var objType = string.Join(".", parts.SkipLast(1));

                    if (!runtimeTypes.IsAssignableFrom(objType, type))
                    {
                        continue;
                    }

                    key = parts.Last();

                    hasObjectType = true;
                }

                if (schema.GetProperty(ett, key) != null)
                {
                    // A bare key never overwrites a value the action already has; a type-qualified
                    // key always does.
                    if (hasObjectType || !action.IsValueSet(key))
                    {
                        dict.Set(key, arg.Value, true);
                    }
                }
                else
                {
                    logger.Debug($"Prameter {key} won't be applied to {type.Name}");
                }
            }

            if (!dict.IsEmpty())
            {
                // The serialize and deserialize round trip turns the collected values into an
                // instance of the action's type before merging.
                var newActionAsString = serializer.Serialize(dict);
                var newActionAsObject = serializer.Deserialize(newActionAsString, type) as actionConfig;

                if (newActionAsObject?.IsEmpty() != true)
                {
                    if (logger.IsDebugEnabled)
                    {
                        foreach (var property in newActionAsObject)
                        {
                            logger.Debug($"Action {type.Name} updated. Prameter: {property.Key} Value: {property.Value}");
                        }
                    }

                    action.Merge(newActionAsObject);
                }
            }
        }
    }
}
