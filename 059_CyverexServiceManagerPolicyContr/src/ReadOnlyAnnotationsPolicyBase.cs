/*
 * Base for policies that rewrite the annotations returned by an annotation action to mark entities
 * or actions read-only. Subclasses supply MustBeReadOnlyAsync to decide for each request. When it
 * returns true, entity annotations get a read-only flag, have creation, deletion and update
 * disabled, and lose their picker definition. Action annotations lose their toolbar position
 * unless they count as read-only operations. Both edits are virtual, so subclasses can change
 * them.
 */
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    public abstract class ReadOnlyAnnotationsPolicyBase : Policy
    {
        protected readonly ISchema _schema;
        protected readonly ILog _logger;

        public ReadOnlyAnnotationsPolicyBase(ILog logger, ISchema schema, Guid policyId) : base(logger, PolicyType.General, policyId)
        {
            _schema = schema;
            _logger = logger;
        }

        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Only annotation requests and effectiveActionAnnotations requests are handled; any
            // other request returns here without setting the handler id.
            if (!request.IsAnnotationRequest() && !request.IsMatch("effectiveActionAnnotations"))
            {
                return;
            }

            if (await MustBeReadOnlyAsync(request))
            {
                // A result that is not a sequence of effectiveAnnotation gives null here and
                // leaves the response untouched.
                List<effectiveAnnotation> annotations = (request.GetResponse().Result as IEnumerable<effectiveAnnotation>)?.ToList();
                if (annotations != null)
                {
                    // When a request is both an annotation request and a match for
                    // effectiveActionAnnotations, this entity branch wins.
                    if (request.IsAnnotationRequest())
                    {
                        foreach (var annotation in annotations)
                        {
                            MakeReadOnlyEntity(annotation);
                        }
                    }
                    else
                    {
                        if (request.IsMatch("effectiveActionAnnotations"))
                        {
                            foreach (var annotation in annotations)
                            {
                                var operation = _schema.GetOperation(annotation.target);
                                if (operation != null)
                                {
                                    // Get is passed operation.IsFunction as its second argument;
                                    // an action whose ReadOnlyOperation value comes out false has
                                    // its toolbar position removed, while read-only ones keep it.
                                    if (!annotation.Get<bool>(ShortTerms.ReadOnlyOperation, operation.IsFunction))
                                    {
                                        RemoveAction(operation, annotation);
                                    }

                                }
                                else
                                {
                                    // A target missing from the schema is logged and skipped, and
                                    // the loop goes on with the next annotation.
                                    _logger.Warn($"Cannot find operation {annotation.target} in schema");
                                }
                            }
                        }
                    }
                }
            }

            // Reached for every handled request, whether or not MustBeReadOnlyAsync returned true
            // or any annotation changed.
            request.SetHandlerId(Id);
        }

        /// <summary>
        /// Subclasses decide here, per request, whether the returned annotations must be made
        /// read-only.
        /// </summary>
        protected abstract Task<bool> MustBeReadOnlyAsync(ActionRequest request);

        protected virtual void MakeReadOnlyEntity(effectiveAnnotation annotation)
        {
            annotation.Set(ShortTerms.ReadOnly, true);
            annotation.Set(ShortTerms.DisableCreation, true);
            annotation.Set(ShortTerms.DisableDeletion, true);
            annotation.Set(ShortTerms.DisabledUpdate, true);
            annotation.Remove(ShortTerms.PickerDefinition);
        }

        protected virtual void RemoveAction(Operation operation, effectiveAnnotation annotation)
        {
            annotation.Remove(ShortTerms.ActionToolbarPosition);
        }
    }
}
