using Cyverex.Api.Core.Contracts.Annotations;
using Cyverex.Api.Core.Contracts.Model;
using Cyverex.Api.Core.Contracts.RuleExecutors;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.OData.Admin.Contracts.Model.Annotations;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// A web action's effective annotations under the attribute policies of its admin unit and web query.
    /// </summary>
    public interface IWebActionEffectiveAnnotationsProvider
    {
        EffectiveAnnotationsContext BuildContext(AuthenticationInfo authInfo, PSQueryPolicyRule webQuery, PSQueryPolicyRule webAction);
        EffectiveAnnotationsContext BuildContext(AuthenticationInfo authInfo, Cyverex.Api.OData.Admin.Contracts.Model.adminUnit adminUnit, Cyverex.Api.OData.Admin.Contracts.Model.webQuery webQuery, Cyverex.Api.OData.Admin.Contracts.Model.webAction webAction);
        IQueryable<effectiveAnnotation> GetEffectiveAnnotations(AuthenticationInfo authInfo, TermsCollection terms, EffectiveAnnotationsContext context);
        Task<IQueryable<effectiveAnnotation>> GetEffectiveAnnotationsAsync(AuthenticationInfo authInfo, TermsCollection terms, EffectiveAnnotationsContext context);
    }
}
