/*
 * Bundles a request's query options with module information built from policy-manager extensions,
 * and exposes both through IConverterContext for converters. Get only calls the constructor. The
 * module information comes from ModulesHelperInformation's static shared instance, so the
 * extension list passed here only takes effect on the first call in the process.
 */
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Converters;
using Cyverex.Api.Core.Contracts.Misc;
using System.Collections.Generic;

namespace Cyverex.Api.Core.Converters
{

    class BasicConverterContext : IConverterContext
    {
        IAdditionalRequestQueryOptions _requestOptions { get; set; }
        IModulesHelperInformation _modulesInformation { get; set; }

        public BasicConverterContext(IEnumerable<PolicyManager.Common.PmExtension> lstExt, IAdditionalRequestQueryOptions requestOptions)
        {
            // Returns the cached shared instance once one exists, so lstExt is ignored after the
            // first construction.
            _modulesInformation = ModulesHelperInformation.GetModulesHelperInformation(lstExt);
            _requestOptions = requestOptions;
        }

        public IAdditionalRequestQueryOptions AdditionalRequestQueryOptions
        {
            get { return _requestOptions; }
            set { _requestOptions = value; }
        }

        public IModulesHelperInformation ModulesInformation
        {
            get { return _modulesInformation; }
            set { _modulesInformation = value; }
        }

        public static IConverterContext Get(IEnumerable<PolicyManager.Common.PmExtension> lstExtensions, IAdditionalRequestQueryOptions requestOptions)
        {
            return new BasicConverterContext(lstExtensions, requestOptions);
        }
    }
}
