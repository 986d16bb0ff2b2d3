/*
 * Converts object picker rules by reusing the web query conversion and supplying PSQueryPolicyRule
 * and objectPicker as the concrete instances, exposed through the typed converter interface.
 */
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc.AnonymizeData;

namespace Cyverex.Api.Core.Converters
{
    sealed class ObjectPickerConverter : WebQueryConverter<PSQueryPolicyRule, objectPicker>, IAdminObjectConverter<PSQueryPolicyRule, objectPicker>
    {
        public PSQueryPolicyRule ConvertToAdminObject(objectPicker graphObject) => base.ConvertToAdminObject(graphObject);


        protected override PSQueryPolicyRule CreateAdminInstance() => new PSQueryPolicyRule();

        protected override webQuery CreateGraphInstance() => new objectPicker();

        /// <summary>
        /// The cast holds because CreateGraphInstance returns an objectPicker, even though it is
        /// typed as webQuery.
        /// </summary>
        objectPicker IAdminObjectConverter<PSQueryPolicyRule, objectPicker>.ConvertToGraphObject(
            PSQueryPolicyRule adminObject,
            IConverterContext convertContext) => (objectPicker)ConvertToGraphObject(adminObject, convertContext);
    }
}
