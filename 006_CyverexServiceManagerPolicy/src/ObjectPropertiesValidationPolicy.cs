using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Policy
{
    /// <summary>
    ///     The ObjectPropertiesValidationPolicy class.
    /// </summary>
    internal class ObjectPropertiesValidationPolicy : Contracts.Policy
    {
        private readonly IDataAnnotationsValidator dataAnnotationsValidator;

        private readonly ISchema schema;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ObjectPropertiesValidationPolicy" /> class.
        /// </summary>
        /// <param name="schema">The schema.</param>
        /// <param name="dataAnnotationsValidator">
        ///     The dependency for data annotations validations.
        /// </param>
        /// <param name="logger">The logger.</param>
        public ObjectPropertiesValidationPolicy(ISchema schema, IDataAnnotationsValidator dataAnnotationsValidator, ILog logger)
            : base(logger, PolicyType.Validator, BuiltinPolicyId.ObjectPropertiesValidation)
        {
            this.schema = schema;
            this.dataAnnotationsValidator = dataAnnotationsValidator;
        }

        /// <summary>
        ///     Policy's Preprocessor hook of the Create Object Request call.
        /// </summary>
        public override Task PreCreateAsync(CreateRequest request)
        {
            // Create rejects the whole object if any rule fails; failures reported with an empty
            // result list pass.
            if (!this.ValidateObject(request.EntityType, request.Item, out var validationResults)
                        && validationResults.Any())
            {
                throw new BadRequestException(string.Join(Environment.NewLine, validationResults.Select(n => n.ErrorMessage)));
            }

            return base.PreCreateAsync(request);
        }

        public override Task PreModifyAsync(ModifyRequest request)
        {
            // Only entity updates are checked. The partial item is validated like a full object,
            // so rules on fields it leaves out may fail; only failures whose first member name
            // matches a path the update actually sets are reported.
            if (request is UpdateEntityRequest updateRequest
                    && !this.ValidateObject(updateRequest.EntityType, updateRequest.Item, out var validationResults))
            {
                var modifiedPropValires = this.FilterModifiedProperties(updateRequest.Item, validationResults);

                if (modifiedPropValires.Any())
                {
                    throw new BadRequestException(string.Join(Environment.NewLine, modifiedPropValires.Select(n => n.ErrorMessage)));
                }
            }

            return base.PreModifyAsync(request);
        }

        private IEnumerable<ValidationResult> FilterModifiedProperties(GraphObject graphObject, List<ValidationResult> validationresult)
        {
            var propPaths = new List<string>();
            this.GetPropPaths(graphObject, propPaths);

            // If modification property is included in property array, then include the problems reported.
            return validationresult.Where(r => propPaths.Contains(r.MemberNames.FirstOrDefault()));
        }

        /// <summary>
        /// Nested objects are flattened to dotted paths such as "address.city"; only leaf values
        /// are added, so a failure reported on the parent name itself is never matched.
        /// </summary>
        private void GetPropPaths(GraphObject graphObject, List<string> propPaths, string root = null)
        {
            foreach (var item in graphObject.Properties)
            {
                var path = root != null ? $"{root}.{item.Key}" : item.Key;
                if (item.Value is GraphObject gObj)
                {
                    this.GetPropPaths(gObj, propPaths, path);
                }
                else
                {
                    propPaths.Add(path);
                }
            }
        }

        /// <summary>
        ///     Validates the object instance against its graph object type.
        /// </summary>
        /// <param name="entityType">The entity type.</param>
        /// <param name="graphObject">The graph object.</param>
        /// <param name="validationResults">
        ///     When this method returns contains a collection of the validation results,
        ///     or an empty collection if validation was successful.
        /// </param>
        /// <returns>True when validation is successful, otherwise false</returns>
        private bool ValidateObject(IEdmEntityType entityType, GraphObject graphObject, out List<ValidationResult> validationResults)
        {
            // Every early return below counts as success with no results, so validation is skipped
            // rather than failed.
            validationResults = new List<ValidationResult>();

            // Validation is done only for the internal graph entity types at the moment
            if (entityType.Namespace != "cyverex.graph")
            {
                return true;
            }

            if (this.schema.GetClrType(entityType.FullTypeName()) is not Type clrType)
            {
                return true;
            }

            // All properties should exist in the entity type before we start the validation.
            // Graph object can be subset of the entity properties but it can't contains property
            // which doesn't exist in the entity type.
            if (graphObject.Properties.Any(item => clrType.GetProperty(item.Key) == null))
            {
                return true;
            }

            // An abstract type cannot be instantiated for validation, so it is accepted as is.
            if (clrType.IsAbstract)
            {
                return true;
            }

            var validationObj = graphObject.ToDerivedType(clrType, this.schema);
            return this.dataAnnotationsValidator.TryValidateObjectRecursive(validationObj, validationResults, null);
        }
    }
}
