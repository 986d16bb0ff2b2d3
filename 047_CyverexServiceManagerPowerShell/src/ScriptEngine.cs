/*
 * Stores scripts by id and runs one named function from a stored script in a new shell session.
 * AddScriptAsync writes into a concurrent dictionary. ExecuteScriptAsync reads from that same
 * dictionary, so a script must be added before it can run. For each run, the caller's parameters
 * become command-line text: simple values are written inline, and every other value is first set
 * as a session variable and then referenced by name.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

using Cyverex.ServiceManager.PowerShell.Contracts;

using log4net;

namespace Cyverex.ServiceManager.PowerShell
{
    public class ScriptEngine : IScriptEngine
    {
        private readonly ILog logger;
        private readonly IShellSessionFactory sessionFactory;
        /// <summary>
        /// The comparer ignores case using the invariant culture, so the ids "Backup" and "backup"
        /// refer to the same entry when adding and when looking up.
        /// </summary>
        private readonly ConcurrentDictionary<string, ShellScript> scripts;

        public ScriptEngine(IShellSessionFactory sessionFactory, ILog logger)
        {
            this.logger = logger;
            this.sessionFactory = sessionFactory;
            scripts = new ConcurrentDictionary<string, ShellScript>(StringComparer.InvariantCultureIgnoreCase);
        }

        public Task AddScriptAsync(ShellScript script)
        {
            // A new id stores the script, and an existing id is replaced by the new script, so the
            // last write wins; the task is already complete when it is returned.
            scripts.AddOrUpdate(script.Id, AddScript, UpdateScript, script);
            return Task.CompletedTask;
        }

        public async Task<IEnumerable<IShellObject>> ExecuteScriptAsync(string name, string function, IDictionary<string, object> parameters)
        {
            // An unknown name throws a plain Exception before any session is created.
            if (!scripts.TryGetValue(name, out ShellScript script))
                throw new Exception();

            // Each call gets its own session, loaded with only the one script that was found.
            var session = await sessionFactory.CreateAsync(new[] { script });

            var parametersText = new List<string>();
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    // The key is pasted into the command text as both "-Key" and "$Key", so only
                    // letters, digits and underscores are accepted.
                    if (!IsParameterName(param.Key))
                        throw new ArgumentException($"Invalid parameter name '{param.Key}'", nameof(parameters));
                    var type = param.Value?.GetType();
                    // Null, integer, bool and Guid values are written inline as literals. Char and
                    // floating-point values are left out because their text would not parse as a literal.
                    if (type == null || (type.IsPrimitive && type != typeof(char) && type != typeof(double) && type != typeof(float)) || type == typeof(Guid))
                    {
                        // For example, {"Count": 5} gives "-Count 5", {"Force": true} gives
                        // "-Force $true" and a null value gives "-Force $null".
                        parametersText.Add($"-{param.Key} {FormatLiteral(param.Value)}");
                        continue;
                    }
                    // Strings, decimals, doubles and objects are handed over as a session variable
                    // with the same name, so their text never enters the command; {"Path": "a b"}
                    // gives "-Path $Path".
                    session.SetVariable(param.Key, param.Value);
                    parametersText.Add($"-{param.Key} ${param.Key}");
                }
            }
            return session.InvokeFunction(name, function, parametersText);
        }

        private static string FormatLiteral(object value)
        {
            if (value == null)
                return "$null";
            if (value is bool b)
                return b ? "$true" : "$false";
            // The invariant culture keeps the literal text the same whatever the current thread
            // culture is.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool IsParameterName(string name)
        {
            // A null or empty key fails this check, which makes ExecuteScriptAsync throw an
            // ArgumentException.
            if (String.IsNullOrEmpty(name))
                return false;
            foreach (var c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }
            return true;
        }

        private ShellScript AddScript(string name, ShellScript script)
        {
            return script;
        }

        private ShellScript UpdateScript(string name, ShellScript currentScript, ShellScript newScript)
        {
            return newScript;
        }
    }
}
