using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.SuspendTool.Extension.Core;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Runs the suspend policies on the selected object, in the order they are listed, and records each
    /// one's result and steps in the report; the undo runs, in reverse order, the policies a suspend
    /// report recorded, each with its own record.
    /// </summary>
    public class PoliciesExecutor
    {
        private readonly List<PolicyConfig> _configs;
        private readonly string _initiator;

        public PoliciesExecutor(ExtensionContext context, List<PolicyConfig> configs, string initiator)
        {
            _configs = configs;
            _initiator = initiator;
            ExecContext = new ExecutionContext(context, configs);
        }

        public ExecutionContext ExecContext { get; }

        /// <summary>
        /// The policy that carries out each kind of setting; one policy may carry out several
        /// (group membership takes the primary group and the removal from groups).
        /// </summary>
        public static IBasePolicy CreatePolicy(PolicyConfig config)
        {
            switch (config)
            {
                case AttributesUpdatePolicyConfig _:
                    return new AttributesUpdatePolicy();
                case RemoveFromGroupsPolicyConfig _:
                case SetPrimaryGroupPolicyConfig _:
                    return new GroupMembershipPolicy();
                case GeneralGroupSuspendPolicyConfig _:
                    return new GeneralGroupSuspendPolicy();
                case CleanupGroupMembershipPolicyConfig _:
                    return new CleanupGroupMembershipPolicy();
                default:
                    return null;
            }
        }

        public ExecutionResult Suspend(out ObjectOperationsReport report)
        {
            report = NewReport(ReportType.SuspendReport);
            var results = new List<ExecutionResult>();
            var done = new HashSet<Type>();

            foreach (var config in _configs)
            {
                var policy = CreatePolicy(config);
                if (policy == null)
                {
                    // A setting no policy of this build carries out is reported, not passed over.
                    results.Add(ExecutionResult.Failed);
                    report.Operations.Add(NotCarriedOut(config));
                    continue;
                }

                if (!done.Add(policy.GetType()))
                {
                    continue;
                }

                policy.PolicyId = Guid.NewGuid();
                var result = policy.Execute(ExecContext);
                results.Add(result.Key.Status);
                report.Operations.Add(Record(policy, result));
            }

            return Combine(results);
        }

        public ExecutionResult UndoSuspend(ObjectOperationsReport suspendReport, out ObjectOperationsReport report)
        {
            report = NewReport(ReportType.UndoSuspendReport);
            var results = new List<ExecutionResult>();

            foreach (var operation in Enumerable.Reverse(suspendReport.Operations))
            {
                var policy = CreatePolicy(operation.Header?.PolicyName);
                if (policy == null)
                {
                    continue;
                }

                policy.PolicyId = Guid.NewGuid();
                var result = policy.Undo(ExecContext, operation);
                results.Add(result.Key.Status);
                report.Operations.Add(Record(policy, result));
            }

            return Combine(results);
        }

        private static IBasePolicy CreatePolicy(string policyName)
        {
            switch (policyName)
            {
                case nameof(AttributesUpdatePolicy):
                    return new AttributesUpdatePolicy();
                case nameof(GroupMembershipPolicy):
                    return new GroupMembershipPolicy();
                case nameof(GeneralGroupSuspendPolicy):
                    return new GeneralGroupSuspendPolicy();
                case nameof(CleanupGroupMembershipPolicy):
                    return new CleanupGroupMembershipPolicy();
                default:
                    return null;
            }
        }

        private ObjectOperationsReport NewReport(ReportType type)
        {
            return new ObjectOperationsReport
            {
                ReportType = type,
                Date = DateTime.UtcNow,
                Initiator = _initiator,
                ObjectName = ExecContext.RawDN,
                ObjectShortName = DNPathHelpers.GetNameForDnS(ExecContext.RawDN),
                ObjectClass = ExecContext.ObjectClass
            };
        }

        private static ObjectOperation Record(IBasePolicy policy, KeyValuePair<OperationResult, OperationData> result)
        {
            return new ObjectOperation
            {
                Header = new ObjectOperationHeader { PolicyName = policy.GetType().Name, PolicyDisplayName = policy.PolicyDisplayName, Result = result.Key },
                OpeartionData = result.Value
            };
        }

        private static ObjectOperation NotCarriedOut(PolicyConfig config)
        {
            return new ObjectOperation
            {
                Header = new ObjectOperationHeader
                {
                    PolicyName = config.GetConfigType(),
                    PolicyDisplayName = config.GetConfigType(),
                    Result = new OperationResult { Status = ExecutionResult.Failed, ErrorMessage = "No policy carries out '" + config.GetConfigType() + "'." }
                }
            };
        }

        /// <summary>
        /// All Success is Success, all Failed (or none run) is Failed, any mix is Partialy.
        /// </summary>
        private static ExecutionResult Combine(List<ExecutionResult> results)
        {
            if (results.Count == 0 || results.All(r => r == ExecutionResult.Failed))
            {
                return ExecutionResult.Failed;
            }

            return results.All(r => r == ExecutionResult.Success) ? ExecutionResult.Success : ExecutionResult.Partialy;
        }
    }
}
