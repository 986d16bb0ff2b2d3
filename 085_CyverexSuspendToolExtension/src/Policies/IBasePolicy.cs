using Cyverex.SuspendTool.Extension.Core;
using System;
using System.Collections.Generic;

namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Represents a base interface for policy definition. Policy will be applied to all selected items.
    /// </summary>
    public interface IBasePolicy
    {
        /// <summary>
        /// Writable, unlike the display members, so the id can be assigned after construction.
        /// </summary>
        Guid PolicyId { get; set; }
        /// <summary>
        /// Policy display name
        /// </summary>
        string PolicyDisplayName { get; }
        /// <summary>
        /// Policy description
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Execute policy for specified <see cref="IExecutionContext"/>
        /// </summary>
        /// <param name="context"><see cref="IExecutionContext"/></param>
        /// <returns>Completion note and additional information.</returns>
        KeyValuePair<OperationResult, OperationData> Execute(IExecutionContext context);
        /// <summary>
        /// Reverts the change recorded in undoOpInfo for the given context, reporting the outcome
        /// in the same pair form as Execute.
        /// </summary>
        KeyValuePair<OperationResult, OperationData> Undo(IExecutionContext context,ObjectOperation undoOpInfo);
    }
}
