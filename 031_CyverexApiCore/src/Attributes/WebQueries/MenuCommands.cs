/*
 * Turns a web query rule's ordered list of reusable action ids into menu commands, using
 * SeparatorGuid entries to split them into numbered groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.Api.Core.Contracts.Attributes.WebQueries;
using Cyverex.Api.Core.Contracts.Contexts;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;

namespace Cyverex.Api.Core.Attributes.WebQueries
{
    /// <summary>
    /// Builds the MenuCommands attribute.
    /// </summary>
    internal sealed class MenuCommands : IWebQueryAttributeBuilder
    {
        /// <inheritdoc/>
        public IEnumerable<string> Attributes { get; } = new[] { "MenuCommands" };

        /// <inheritdoc/>
        public void Build(webQuery resultEntity, RuleAttributeContext context)
        {
            resultEntity.MenuCommands = BuildCommands(context.Rule).ToArray();
        }

        private static readonly Guid SeparatorGuid = new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");

        /// <summary>
        /// Order comes from the position in the full list, separators included. So [A, separator,
        /// B] gives A order 100 in group_1 and B order 300 in group_2. A null rule or null action
        /// list gives no commands.
        /// </summary>
        private IEnumerable<menuCommand> BuildCommands(PSQueryPolicyRule webQuery)
        {
            if (webQuery == null || webQuery.ReusableActions == null)
            {
                return Array.Empty<menuCommand>();
            }

            var commands = new List<menuCommand>();
            int groupCount = 1;
            for (int i = 0; i < webQuery.ReusableActions.Count; i++)
            {
                if (webQuery.ReusableActions[i] == SeparatorGuid)
                {
                    groupCount++;
                    continue;
                }

                commands.Add(new menuCommand
                {
                    CommandId = webQuery.ReusableActions[i],
                    Order = (i + 1) * 100,
                    GroupName = $"group_{groupCount}",
                });
            }

            return commands;
        }
    }
}
