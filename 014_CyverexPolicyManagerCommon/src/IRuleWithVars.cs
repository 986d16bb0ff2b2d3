/*
 * Read-only view of a rule's form id and of its query, action and output variable values as
 * ExtSetVal lists.
 */
namespace Cyverex.PolicyManager.Common
{
    using System;
    using System.Collections.Generic;

    public interface IRuleWithVars
    {

        String FormId { get;  }
        List<ExtSetVal> QueryVarVals { get; }
        List<ExtSetVal> ActionVarVals { get; }
        List<ExtSetVal> OutputVarVals { get;  }
    }
}
