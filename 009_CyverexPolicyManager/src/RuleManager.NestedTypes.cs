/*
 * Declares plain data holders nested in RuleManager: a rule paired with a behavior manager, an
 * object's name, DN, path and class, and a form id with query, action and output value lists.
 */
using Cyverex.PolicyManager.Common;
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager
{
    internal partial class RuleManager : IDisposable
    {
        public class PostRunItem
        {
            public PolicyRule Rule { get; set; }
            public BehaviorManager Behaviour { get; set; }

        }

        public class GenericObjectProperties
        {
            public string Name { get; set; }
            public string DN { get; set; }
            public string Path { get; set; }
            public string ObjectClass { get; set; }
        }

        /// <summary>
        /// Private, so only RuleManager can create it; other code reaches it only through
        /// IRuleWithVars.
        /// </summary>
        private class RuleWithVars : IRuleWithVars
        {
            public string FormId { get; set; }

            /// <summary>
            /// These lists have no initializer, so each is null until assigned.
            /// </summary>
            public List<ExtSetVal> QueryVarVals { get; set; }

            public List<ExtSetVal> ActionVarVals { get; set; }

            public List<ExtSetVal> OutputVarVals { get; set; }

        }
    }
}
