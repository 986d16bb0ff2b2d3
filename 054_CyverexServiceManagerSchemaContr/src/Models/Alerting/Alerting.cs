/*
 * Defines the configuration objects for alert-rule actions: raising alerts and threat alerts,
 * running or scheduling alerting rules, detecting threats, rolling back items, running saved
 * queries, and sending alerts or notifications by mail or Teams. Most classes derive from
 * alertRuleActionConfig, which adds a pair of filter strings to actionConfig.
 * sendNotificationActionConfig derives from actionConfig directly, so it has neither filter. Each
 * concrete constructor sets objectType to a cyverex.graph name that matches its class. Every
 * property stores its value through the inherited GetMember/SetMember pair rather than a backing
 * field.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;

/// <summary>
/// Abstract base that gives each alert-rule action two filter strings; because it is abstract,
/// instances come only from subclasses, and those subclasses set objectType.
/// </summary>
public abstract class alertRuleActionConfig : actionConfig
{

    /// <summary>
    /// Filter text set on the action itself, kept as a separate member from effectiveFilter.
    /// </summary>
    public string additionalFilter
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    /// <summary>
    /// Marked Computed and System but still has a public setter, so code that fills it in can
    /// assign it like any other member.
    /// </summary>
    [Computed]
    [System]
    public string effectiveFilter
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }

}


[DisplayName("Raise Alert")]
public class raiseAlertActionConfig : alertRuleActionConfig, ISuppressionKeysContainer
{

    /// <summary>
    /// The graph type name is a constant per class, so a subclass must overwrite it in its own
    /// constructor, as raiseThreatAlertActionConfig does.
    /// </summary>
    public raiseAlertActionConfig()
    {
        this.objectType = "cyverex.graph.raiseAlertActionConfig";
    }


    /// <summary>
    /// Severity, subject and action are the three members that are both Required and in the default
    /// set; message, targetObject and the three flags below are in the default set only.
    /// </summary>
    [Required]
    [DefaultSet]
    [DisplayName("Severity")]
    public severity severity
    {
        get { return GetMember<severity>(); }
        set { SetMember(value); }
    }


    [Required]
    [DefaultSet]
    [DisplayName("Subject")]
    public string subject
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public string message
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    [Required]
    [DefaultSet]
    [DisplayName("Action")]
    public string action
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public softLink targetObject
    {
        get { return GetMember<softLink>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public bool propagateSeverity
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public bool linkAlert
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public bool dismissRelatedAlerts
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }


    public string relationPattern
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    /// <summary>
    /// The two suppression keys, relationPattern and testMode carry no attributes, unlike the
    /// required subject and action above.
    /// </summary>
    public string suppressionKey
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    public string suppressionResolvedKey
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    /// <summary>
    /// Declared separately here, on rulesExecutionActionConfig and on detectThreatsActionConfig
    /// rather than once on alertRuleActionConfig.
    /// </summary>
    public bool testMode
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }

}


/// <summary>
/// Inherits every raise-alert member, including the required severity, subject and action and the
/// testMode flag, and adds evidence and updateCounters.
/// </summary>
[DisplayName("Raise Threat Alert")]
public class raiseThreatAlertActionConfig : raiseAlertActionConfig
{

    /// <summary>
    /// Runs after the raiseAlertActionConfig constructor, so this assignment replaces the base
    /// value; a new instance reads cyverex.graph.raiseThreatAlertActionConfig, not the raise-alert
    /// name.
    /// </summary>
    public raiseThreatAlertActionConfig()
    {
        this.objectType = "cyverex.graph.raiseThreatAlertActionConfig";
    }


    public evidenceDescriptor[] evidence
    {
        get { return GetMember<evidenceDescriptor[]>(); }
        set { SetMember(value); }
    }


    public bool updateCounters
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }

}


/// <summary>
/// Carries a rules filter and an explicit list of scheduledRuleAction entries side by side; neither
/// member is marked Required.
/// </summary>
[DisplayName("Alerting Rule Execution")]
public class rulesExecutionActionConfig : alertRuleActionConfig
{

    public rulesExecutionActionConfig()
    {
        this.objectType = "cyverex.graph.rulesExecutionActionConfig";
    }


    public string rulesFilter
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    /// <summary>
    /// Each entry names one rule through a required softLink, and its disabled flag lets it be
    /// switched off without removing it from the array.
    /// </summary>
    public scheduledRuleAction[] rules
    {
        get { return GetMember<scheduledRuleAction[]>(); }
        set { SetMember(value); }
    }


    public bool testMode
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }

}


/// <summary>
/// Unlike its sibling configurations, this class carries no DisplayName attribute.
/// </summary>
public class detectThreatsActionConfig : alertRuleActionConfig
{

    public detectThreatsActionConfig()
    {
        this.objectType = "cyverex.graph.detectThreatsActionConfig";
    }


    public bool testMode
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }


    /// <summary>
    /// Nullable, so an unset limit can be told apart from an explicit 0.
    /// </summary>
    public int? maxAlertCount
    {
        get { return GetMember<int?>(); }
        set { SetMember(value); }
    }

}



[DisplayName("Automatic Rollback")]
public class rollbackActionConfig : alertRuleActionConfig
{

    public rollbackActionConfig()
    {
        this.objectType = "cyverex.graph.rollbackActionConfig";
    }


    /// <summary>
    /// ignoreServiceAccounts is a single switch, while ignoredAccounts lists individual entries as
    /// plain strings; both are in the default set along with the item to roll back.
    /// </summary>
    [DefaultSet]
    public softLink itemToRollback
    {
        get { return GetMember<softLink>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public bool ignoreServiceAccounts
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public string[] ignoredAccounts
    {
        get { return GetMember<string[]>(); }
        set { SetMember(value); }
    }

}


[DisplayName("Run Alerting Rule Query")]
public class runRuleQueryActionConfig : alertRuleActionConfig
{

    public runRuleQueryActionConfig()
    {
        this.objectType = "cyverex.graph.runRuleQueryActionConfig";
    }


    /// <summary>
    /// target is a collectionSoftLink, while savedQuery is a single softLink.
    /// </summary>
    [DefaultSet]
    public collectionSoftLink target
    {
        get { return GetMember<collectionSoftLink>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public softLink savedQuery
    {
        get { return GetMember<softLink>(); }
        set { SetMember(value); }
    }


    [DefaultSet]
    public bool processCorrelatedItems
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }

}



/// <summary>
/// Derives from sendAlertActionConfig, so it has the filter pair, connector and required subject
/// and body. fromAddress and recipients are repeated on sendMailNotificationActionConfig because
/// the two classes descend from different bases.
/// </summary>
[DisplayName("Send Alert via Mail")]
public class sendMailAlertActionConfig : sendAlertActionConfig
{

    public sendMailAlertActionConfig()
    {
        this.objectType = "cyverex.graph.sendMailAlertActionConfig";
    }


    public string fromAddress
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    public string[] recipients
    {
        get { return GetMember<string[]>(); }
        set { SetMember(value); }
    }

}


[DisplayName("Send Notification via Mail")]
public class sendMailNotificationActionConfig : sendNotificationActionConfig
{

    public sendMailNotificationActionConfig()
    {
        this.objectType = "cyverex.graph.sendMailNotificationActionConfig";
    }


    public string fromAddress
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    public string[] recipients
    {
        get { return GetMember<string[]>(); }
        set { SetMember(value); }
    }

}


/// <summary>
/// team and channel are plain strings, repeated on the Teams notification class for the same reason
/// as the mail pair.
/// </summary>
[DisplayName("Send Alert via Teams")]
public class sendTeamsAlertActionConfig : sendAlertActionConfig
{

    public sendTeamsAlertActionConfig()
    {
        this.objectType = "cyverex.graph.sendTeamsAlertActionConfig";
    }


    public string team
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    public string channel
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }

}


[DisplayName("Send Notification via Teams")]
public class sendTeamsNotificationActionConfig : sendNotificationActionConfig
{

    public sendTeamsNotificationActionConfig()
    {
        this.objectType = "cyverex.graph.sendTeamsNotificationActionConfig";
    }


    public string team
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    public string channel
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }

}




/// <summary>
/// Plain GraphObject element used in rulesExecutionActionConfig.rules; unlike the action
/// configurations, it sets no objectType in a constructor.
/// </summary>
public class scheduledRuleAction : GraphObject
{

    [Required]
    public softLink rule
    {
        get { return GetMember<softLink>(); }
        set { SetMember(value); }
    }


    public bool disabled
    {
        get { return GetMember<bool>(); }
        set { SetMember(value); }
    }

}

/// <summary>
/// Abstract base for alert sends: subject and body are required here, while connector is optional.
/// </summary>
public abstract class sendAlertActionConfig : alertRuleActionConfig
{

    public softLink connector
    {
        get { return GetMember<softLink>(); }
        set { SetMember(value); }
    }


    [Required]
    public string subject
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    [Required]
    public string body
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }

}

/// <summary>
/// Derives from actionConfig directly, so notification sends lack additionalFilter and
/// effectiveFilter; it adds an optional severity that alert sends do not have.
/// </summary>
public abstract class sendNotificationActionConfig : actionConfig
{

    /// <summary>
    /// The new modifier hides an inherited connector member, so code that holds the object as
    /// actionConfig reaches the base member, not this one.
    /// </summary>
    new public softLink connector
    {
        get { return GetMember<softLink>(); }
        set { SetMember(value); }
    }


    public severity severity
    {
        get { return GetMember<severity>(); }
        set { SetMember(value); }
    }


    [Required]
    public string subject
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }


    [Required]
    public string body
    {
        get { return GetMember<string>(); }
        set { SetMember(value); }
    }

}
