/*
 * Rejects job creates and updates whose action configurations carry out-of-range values. On
 * create, only requests for the job type or a derived type are checked, and only when the object
 * type is dataCollectionJob, compared ignoring case. On modify, any UpdateEntityRequest that
 * carries an actions collection is checked, whatever its entity type. ValidateActions collects
 * every error but throws a BadRequestException with only the first error's message.
 */
using Constants = Cyverex.ServiceManager.Schema.Contracts.Constants;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;

using log4net;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Backup.Policies;

internal sealed class BackupActionsValidationPolicy : Policy.Contracts.Policy
{
    private readonly IEdmEntityType jobEntityType;

    public BackupActionsValidationPolicy(ILog logger, ISchema schema) : base(logger, PolicyType.Mutate, BuiltinPolicyId.BackupValidation)
    {
        // The job entity type is resolved once, here, and reused for every create request.
        this.jobEntityType = schema.GetEntityType("cyverex.graph.job");
    }

    public override Task PreCreateAsync(CreateRequest request)
    {
        if (request.EntityType.IsEqualOrDerivedFrom(this.jobEntityType))
        {
            var item = request.Item;
            if (string.Equals(item.GetObjectType(), "cyverex.graph.dataCollectionJob", StringComparison.OrdinalIgnoreCase))
            {
                var actions = item.GetAsGraphCollection(Constants.JobRecordProps.Actions);
                this.ValidateActions(actions);
            }
        }

        return Task.CompletedTask;
    }

    public override Task PreModifyAsync(ModifyRequest request)
    {
        if (request is UpdateEntityRequest updateRequest)
        {
            // Unlike PreCreateAsync, there is no entity-type or object-type check here.
            var actions = (request as UpdateEntityRequest).Item.GetAsGraphCollection(Constants.JobRecordProps.Actions);
            if (actions != null)
            {
                this.ValidateActions(actions);
            }
        }

        return Task.CompletedTask;
    }

    private void ValidateActions(IEnumerable<GraphObject> actions)
    {
        if (actions == null)
        {
            return;
        }

        List<ValidationResult> errors = new List<ValidationResult>();
        foreach (var actionConfig in actions)
        {
            // These object type comparisons are exact and case-sensitive, unlike the
            // OrdinalIgnoreCase check in PreCreateAsync. Action types other than these two are not
            // checked.
            if (actionConfig.GetObjectType() == "cyverex.graph.discoveryActionConfig")
            {
                var config = actionConfig.ToDerivedType<discoveryActionConfig>();
                // The valid range is 1 to 32 inclusive, so both 0 and 33 are rejected. The same
                // bounds are formatted into the error message.
                if (config.parallelismDegree < 1 || config.parallelismDegree > 32)
                {
                    errors.Add(new ValidationResult(
                        string.Format(Resources.Errors.Backup_IncorrectParallelismDegree, 1, 32),
                        new[] { nameof(discoveryActionConfig.parallelismDegree) }));
                }
            }
            else if (actionConfig.GetObjectType() == "cyverex.graph.backupActionConfig")
            {
                var config = actionConfig.ToDerivedType<backupActionConfig>();
                // Zero is accepted; only negative periods are rejected.
                if (config.reconciliationPeriod < 0)
                {
                    errors.Add(new ValidationResult(
                        Resources.Errors.Backup_IncorrectReconciliationPeriod,
                        new[] { nameof(backupActionConfig.reconciliationPeriod) }));
                }
            }
        }

        if (errors.Any())
        {
            // All errors have been collected by this point, but only the first message is reported
            // to the caller.
            throw new BadRequestException(errors.First().ErrorMessage);
        }
    }
}
