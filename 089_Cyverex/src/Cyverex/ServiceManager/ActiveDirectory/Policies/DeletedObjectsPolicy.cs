/*
 * After an annotation request on the directoryObject type under the Active Directory
 * deleted-objects path has run, removes the quick-filter term from each returned effective
 * annotation. The type is looked up once in the constructor, and any other kind of request passes
 * through unchanged.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using MoreLinq;
using System.Threading.Tasks;

// DeletedObjectsPolicy
// Removes enabled_quick_filter annotation on deleted objects

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    internal sealed class DeletedObjectsPolicy : Policy.Contracts.Policy
    {
        private readonly Microsoft.OData.Edm.IEdmEntityType dirObjectType;

        public DeletedObjectsPolicy(ILog logger, ISchema schema) 
            : base(logger, Policy.Contracts.PolicyType.Default, Policy.Contracts.BuiltinPolicyId.DeletedObjects)
        {
            dirObjectType = schema.GetEntityType("microsoft.ad.directoryObject");
        }

        public override Task PostExecuteAsync(ActionRequest request)
        {
            // The type check is a reference comparison with the instance resolved at construction.
            if(request.EntityType == dirObjectType && request.IsAnnotationRequest() && request.Path.IsAdDeletedObjects())
            {
                // Results that are not a sequence of effectiveAnnotation are left as they are.
                if (request.GetResponse().Result is not IEnumerable<Cyverex.ServiceManager.Schema.Contracts.Models.Schema.effectiveAnnotation> annotations)
                    return Task.CompletedTask;

                annotations.ForEach(a => a.Remove(Cyverex.ServiceManager.Schema.Contracts.Constants.ShortTerms.EnableQuickFilter));
            }
            return Task.CompletedTask;
        }
    }

}
