using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

/// <summary>
/// Shared fields of software restriction rules; the subclasses differ in type name and exceptions.
/// </summary>
public abstract class gpoFileRuleBase : gpoPolicySetting
{
    /// <summary>
    /// Condition Type and associated data required to apply this rule.
    /// </summary>
    public string conditions
    {
        get { return GetMember<string>("conditions"); }
        set { SetMember(value, "conditions"); }
    }

    /// <summary>
    /// ID of the rule for reference across policy artifacts
    /// </summary>
    public string id
    {
        get { return GetMember<string>("id"); }
        set { SetMember(value, "id"); }
    }

    /// <summary>
    /// Description of the rule
    /// </summary>
    public string description
    {
        get { return GetMember<string>("description"); }
        set { SetMember(value, "description"); }
    }

    /// <summary>
    /// Security principal to whom this rule applies
    /// </summary>
    public securityPrincipal user
    {
        get { return GetMember<securityPrincipal>("user"); }
        set { SetMember(value, "user"); }
    }

    /// <summary>
    /// Action to take for computers to which this rule applies
    /// </summary>
    public ruleAction action
    {
        get { return GetMember<ruleAction>("action"); }
        set { SetMember(value, "action"); }
    }
}

/// <summary>
/// Rule that matches files by hash; it has no exceptions field.
/// </summary>
public class gpoFileHashRule : gpoFileRuleBase
{
    public gpoFileHashRule() : base()
    {
        this.SetObjectType("microsoft.ad.gpoFileHashRule");
    }
}

/// <summary>
/// Rule that matches files by path, with path exceptions.
/// </summary>
public class gpoFilePathRule : gpoFileRuleBase
{
    public gpoFilePathRule() : base()
    {
        this.SetObjectType("microsoft.ad.gpoFilePathRule");
    }
    /// <summary>
    /// File path that represents an exception to this rule
    /// </summary>
    public string exceptions
    {
        get { return GetMember<string>("exceptions"); }
        set { SetMember(value, "exceptions"); }
    }
}

/// <summary>
/// Rule that matches files by publisher, with publisher exceptions.
/// </summary>
public class gpoFilePublisherRule : gpoFileRuleBase
{
    public gpoFilePublisherRule() : base()
    {
        this.SetObjectType("microsoft.ad.gpoFilePublisherRule");
    }
    /// <summary>
    /// Publisher that indicates an exception to this rule
    /// </summary>
    public string exceptions
    {
        get { return GetMember<string>("exceptions"); }
        set { SetMember(value, "exceptions"); }
    }
}
