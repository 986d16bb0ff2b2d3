/*
 * Describes one firewall rule as a policy setting: action, direction, program and service,
 * interface and profile filters, local and remote address scopes and ports, protocol and ICMP
 * options, authorization lists and the registry values behind the rule. Each property reads and
 * writes a member keyed by its own name through GetMember and SetMember. The id member is marked
 * [LookupKey], and key is overridden to join the inherited path with id, so two rules under one
 * path are told apart by id. The constructor stamps microsoft.ad.gpoFirewallRule after base
 * construction.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoFirewallRule : gpoPolicySetting
{
    public gpoFirewallRule() : base()
    {
        this.SetObjectType("microsoft.ad.gpoFirewallRule");
    }

    public string version
    {
        get { return GetMember<string>("version"); }
        set { SetMember(value, "version"); }
    }

    public firewallRuleAction action
    {
        get { return GetMember<firewallRuleAction>("action"); }
        set { SetMember(value, "action"); }
    }

    public trafficDirection direction
    {
        get { return GetMember<trafficDirection>("direction"); }
        set { SetMember(value, "direction"); }
    }

    public string program
    {
        get { return GetMember<string>("program"); }
        set { SetMember(value, "program"); }
    }

    public string service
    {
        get { return GetMember<string>("service"); }
        set { SetMember(value, "service"); }
    }

    public string[] interfaces
    {
        get { return GetMember<string[]>("interfaces"); }
        set { SetMember(value, "interfaces"); }
    }

    /// <summary>
    /// Several filters are arrays, so one rule can apply to many interfaces, profiles, scopes or
    /// ports. Ports are strings, so no numeric parsing or range check happens here.
    /// </summary>
    public interfaceType[] interfaceTypes
    {
        get { return GetMember<interfaceType[]>("interfaceTypes"); }
        set { SetMember(value, "interfaceTypes"); }
    }

    public firewallProfile[] profile
    {
        get { return GetMember<firewallProfile[]>("profile"); }
        set { SetMember(value, "profile"); }
    }

    public string[] localScope
    {
        get { return GetMember<string[]>("localScope"); }
        set { SetMember(value, "localScope"); }
    }

    public string[] remoteScope
    {
        get { return GetMember<string[]>("remoteScope"); }
        set { SetMember(value, "remoteScope"); }
    }

    public string[] localPort
    {
        get { return GetMember<string[]>("localPort"); }
        set { SetMember(value, "localPort"); }
    }

    public string[] remotePort
    {
        get { return GetMember<string[]>("remotePort"); }
        set { SetMember(value, "remotePort"); }
    }

    public string protocol
    {
        get { return GetMember<string>("protocol"); }
        set { SetMember(value, "protocol"); }
    }

    public string[] ICMPsettings
    {
        get { return GetMember<string[]>("ICMPsettings"); }
        set { SetMember(value, "ICMPsettings"); }
    }

    public string description
    {
        get { return GetMember<string>("description"); }
        set { SetMember(value, "description"); }
    }

    /// <summary>
    /// These nullable bools let a rule leave active, loose source mapping and edge traversal unset
    /// instead of false.
    /// </summary>
    public bool? active
    {
        get { return GetMember<bool?>("active"); }
        set { SetMember(value, "active"); }
    }

    public bool? looseSourceMapping
    {
        get { return GetMember<bool?>("looseSourceMapping"); }
        set { SetMember(value, "looseSourceMapping"); }
    }

    public bool? allowEdgeTraversal
    {
        get { return GetMember<bool?>("allowEdgeTraversal"); }
        set { SetMember(value, "allowEdgeTraversal"); }
    }

    public string group
    {
        get { return GetMember<string>("group"); }
        set { SetMember(value, "group"); }
    }

    public string[] platform
    {
        get { return GetMember<string[]>("platform"); }
        set { SetMember(value, "platform"); }
    }

    /// <summary>
    /// Authorized computers and users are single strings, not arrays, and this class does not split
    /// or resolve them.
    /// </summary>
    public string authorizedComputers
    {
        get { return GetMember<string>("authorizedComputers"); }
        set { SetMember(value, "authorizedComputers"); }
    }

    public string authorizedUsers
    {
        get { return GetMember<string>("authorizedUsers"); }
        set { SetMember(value, "authorizedUsers"); }
    }

    public fwSecurityLevel? security
    {
        get { return GetMember<fwSecurityLevel?>("security"); }
        set { SetMember(value, "security"); }
    }

    [LookupKey]
    public string id
    {
        get { return GetMember<string>("id"); }
        set { SetMember(value, "id"); }
    }

    /// <summary>
    /// This is a read-only override with no setter, rebuilt from path and id on every read. For
    /// example, path "gpo/rules" and id "r1" give "gpo/rules:r1". string.Join treats a null element
    /// as empty, so a null id yields "gpo/rules:", and several id-less rules under one path share
    /// that key.
    /// </summary>
    public override string key
    {
        get { return string.Join(":", new string[] { path, id }); }
    }

    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }
}
