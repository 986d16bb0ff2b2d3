/*
 * Records execution of any baseRuleType and reads back RunHistoryInfo by id. Unlike the object
 * providers, ids here are Guids rather than strings.
 */
using Cyverex.Api.Core.Contracts.Model;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using System;

namespace Cyverex.Api.Core.Contracts.Providers
{
    public interface IRunHistoryProvider
    { 
        void AddRuleExecutionInfo(AuthenticationInfo authInfo, baseRuleType rule);
        RunHistoryInfo GetHistoryInfo(AuthenticationInfo authInfo, Guid id);
    }
}
