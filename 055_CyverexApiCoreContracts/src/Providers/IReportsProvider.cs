using System;
using System.IO;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Model;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.Api.Core.Contracts.Providers
{
    /// <summary>
    /// Change history, user activity, run history and generated reports.
    /// </summary>
    public interface IReportsProvider
    {
        string GetChangeHistory(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions);
        string GetUserActivity(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions);
        string GetRunHistory(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions);
        GeneratedReportInfo GetGeneratedReport(AuthenticationInfo authInfo, string id, bool isDownload, IAdditionalRequestQueryOptions requestOptions);
    }
}
