using System;
using System.Collections.Generic;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.Core.Contracts.Services;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.Api.Core.Contracts.Attributes.WebQueries
{
    /// <summary>
    /// Builds attributes of a web query's OData entity.
    /// </summary>
    public interface IWebQueryAttributeBuilder
    {
        void Build(webQuery resultEntity, RuleAttributeContext context);
        IEnumerable<string> Attributes { get; }
    }
}
