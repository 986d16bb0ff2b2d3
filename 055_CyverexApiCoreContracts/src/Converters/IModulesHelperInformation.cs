/*
 * Contract for fetching a rule's default settings as string pairs and listing available
 * extensions.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;

namespace Cyverex.Api.Core.Contracts.Converters
{
    public interface IModulesHelperInformation
    {
        Dictionary<string, string> GetRulesDefaultSettings(Guid ruleId);

        IEnumerable<PmExtension> GetExtensions();
    }
}
