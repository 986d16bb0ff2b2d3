/*
 * Declares the alerting enums: rule types, script purposes, runtime filtering, action kinds, alert
 * status, attachment methods, threat dismiss and resolve operations, connector types and mention
 * targets. The three [Flags] enums let one value carry several kinds at once.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
    /// <ignore/>
    [Flags]
    public enum alertRuleType
    {
        undefined = 0,

        /// <summary>
        /// Each kind is one bit, so a rule that is both realTime and scheduled holds 0x3.
        /// </summary>
        realTime = 0x1,

        scheduled = 0x2,

        // Named by the alerting rules service (128): rules run by job actions, and risk rules
        // that identify threats by script.
        actionRule = 0x4,

        riskIdentifier = 0x8
    }

    /// <ignore/>
    [Flags]
    public enum scriptActionPurpose
    {
        generic = 0,

        remediation = 0x1
    }

    /// <ignore/>
    [Flags]
    public enum alertRuleRuntimeFiltering
    {
        undefined = 0,

        /// <summary>
        /// query | script is 3, meaning both filters are set.
        /// </summary>
        query = 0x1,

        script = 0x2
    }

    /// <ignore/>
    public enum alertActionType
    {
        properties,
        entitySet,
        action,
        externalLink,
        customView,
        media
    }

    /// <ignore/>
    public enum alertStatus
    {
        none = 0,
        /// <summary>
        /// The @ prefix only lets the keyword new serve as a name; with none at 0, new is 1,
        /// resolved 2 and dismissed 3.
        /// </summary>
        @new,
        resolved,
        dismissed
    }

    /// <ignore/>
    public enum attachmentMethod
    {
        attachAsLink,
        attachCopy,
        embedInBody
    }

    /// <ignore/>
    public enum threatDismissOperation
    {
        /// <summary>
        /// Numbering starts at 1 here and in threatResolveOperation, so 0 names no operation.
        /// </summary>
        addExclusion = 1,
        disableThreatDefinition = 2
    }

    /// <ignore/>
    public enum threatResolveOperation
    {
        thisAlert = 1,
        allAlerts = 2
    }

    /// <ignore/>
    public enum connectorType
    {
        unknown = 0,
        teams,
        mail
    }

    /// <ignore/>
    public enum mentionIdentityType
    {
        team = 0,
        channel = 1,
        user = 2,
        application = 3,
        device = 4
    }
}
