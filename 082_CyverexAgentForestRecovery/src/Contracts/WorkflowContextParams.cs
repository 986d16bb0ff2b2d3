/*
 * Maps each public field of WorkflowContext to a parameter descriptor, looked up by name
 * regardless of case, and checks whether a value fits a named field's type. IsCompatible builds on
 * the GetParam lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Agent.ForestRecovery.Contracts;

namespace Cyverex.Agent.ForestRecovery.Contracts
{
    public class WorkflowParam : IWorkflowParam
    {
        public WorkflowParam(System.Reflection.FieldInfo field)
        {
            this.FieldInfo = field;
        }

        public Type Type => this.FieldInfo.FieldType;

        public string Name => this.FieldInfo.Name;

        internal System.Reflection.FieldInfo FieldInfo { get; }
    }
}

namespace Cyverex.Agent.ForestRecovery
{
    public class WorkflowContextParams : Cyverex.Agent.ForestRecovery.Contracts.IWorkflowContextParams
    {
        /// <summary>
        /// Built once per process. GetFields returns only public fields, so Id, Name, DCInfo and
        /// VHD, which are properties, are not known parameters.
        /// </summary>
        static readonly Dictionary<string, WorkflowParam> flowParams =
            typeof(WorkflowContext).GetFields().ToDictionary(a => a.Name, a => new WorkflowParam(a), StringComparer.OrdinalIgnoreCase);

        public System.Collections.Generic.IEnumerable<Cyverex.Agent.ForestRecovery.Contracts.IWorkflowParam> KnownParams => flowParams.Values; 

        public bool IsCompatible(string name, object value)
        {
            var p = GetParam(name) as WorkflowParam;
            if (p is null)
                return false;

            // Null fits any known name. Otherwise the value's runtime type must be assignable, so
            // "x" fits BackupPath but 5 does not.
            return value is null || p.Type.IsAssignableFrom(value.GetType());
        }

        public Cyverex.Agent.ForestRecovery.Contracts.IWorkflowParam GetParam(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!flowParams.TryGetValue(name, out var flowParam)) return null;
            return flowParam;
        }
    }
}
