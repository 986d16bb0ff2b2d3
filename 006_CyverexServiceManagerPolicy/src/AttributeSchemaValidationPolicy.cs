/*
 * Expands an "all attributes" selection on get requests into the entity type's structural
 * properties from the schema, so later stages receive an explicit attribute list. Search requests
 * pass through unchanged. Abstract entity types are not expanded, and only a debug entry is logged
 * for them.
 */
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Microsoft.OData.Edm;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Policy
{
    /// <summary>
    /// Attribute schema validation policy
    /// </summary>
    internal sealed class AttributeSchemaValidationPolicy : Contracts.Policy
    {
        /// <summary>
        /// Source of the structural properties that PreProcess adds to the selection.
        /// </summary>
        private readonly ISchema schema;

        public AttributeSchemaValidationPolicy(ILog logger, ISchema schema) : base(logger, PolicyType.Builtin, BuiltinPolicyId.AttributeSchemaValidation)
        {
            this.schema = schema;
        }

        /// <summary>
        /// Execution flow - PreSearch
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns></returns>
        public override Task PreSearchAsync(SearchRequest request)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Execution flow - PreGet
        /// Adds the "All" attributes - denotes that all available attributes must be returned.
        /// </summary>
        /// <param name="request">Request</param>
        /// <returns></returns>
        public override Task PreGetAsync(GetObjectRequest request)
        {
            PreProcess(request);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Pre-process
        /// </summary>
        /// <param name="request"></param>
        private void PreProcess(ReadRequest request)
        {
            // Only requests with the all-selected flag are expanded; an explicit attribute list is
            // left as it is.
            if (request.Attributes.IsAllSelected)
            {
                // An abstract type's properties are not expanded, so the all-selected flag is left
                // as the only marker.
                if (request.EntityType!.IsAbstract)
                {
#pragma warning disable CS0618 // Type or member is obsolete
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug($"Skipping All props population for {request.Path.ToString(true)}");
                    }
#pragma warning restore CS0618 // Type or member is obsolete
                }
                else
                {
                    // If the type has structural properties Id and Name, both are added through
                    // AddSelected; IsAllSelected itself is not cleared here.
                    var props = schema.GetStructuralProps(request.EntityType!);
                    foreach (var prop in props)
                    {
                        request.Attributes.AddSelected(prop);
                    }
                }
            }
        }
    }
}
