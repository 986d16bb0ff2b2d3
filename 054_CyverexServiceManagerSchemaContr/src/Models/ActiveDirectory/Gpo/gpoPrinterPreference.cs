/*
 * Holds a printer connection preference covering the printer path and port, cleanup switches,
 * naming and location text, and LPR, SNMP and port-number options. The constructor sets the schema
 * type name after the base constructor, and each member is a thin GetMember and SetMember wrapper.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoPrinterPreference : gpoPreference
{
    public gpoPrinterPreference()
    {
        this.SetObjectType("microsoft.ad.gpoPrinterPreference");
    }

    /// <summary>
    /// port and printerPath are plain strings; nothing here derives one from the other.
    /// </summary>
    public string? port { get => GetMember<string>(); set => SetMember(value); }
    public string? printerPath { get => GetMember<string>(); set => SetMember(value); }
    public preferenceSwitchYesNo? defaultPrinter { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? deleteAllIPPrinterConnections { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? unmapAllLocalPorts { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? skipLocal { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? reconnect { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? useDNS { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? useIPv6 { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public string? ipAddress { get => GetMember<string>(); set => SetMember(value); }
    public string? location { get => GetMember<string>(); set => SetMember(value); }
    public string? localName { get => GetMember<string>(); set => SetMember(value); }
    public string? comment { get => GetMember<string>(); set => SetMember(value); }
    public string? lprQueue { get => GetMember<string>(); set => SetMember(value); }
    /// <summary>
    /// lprByteCounting is the only member typed preferenceSwitchValue; the other switches in this
    /// class use preferenceSwitchYesNo.
    /// </summary>
    public preferenceSwitchValue? lprByteCounting { get => GetMember<preferenceSwitchValue?>(); set => SetMember(value); }
    public string? snmpCommunity { get => GetMember<string>(); set => SetMember(value); }
    public string? protocol { get => GetMember<string>(); set => SetMember(value); }
    /// <summary>
    /// portNumber and snmpDeviceIndex are nullable ints without range checks, while protocol and
    /// snmpCommunity stay as free text.
    /// </summary>
    public int? portNumber { get => GetMember<int?>(); set => SetMember(value); }
    public preferenceSwitchYesNo? snmpEnabled { get => GetMember<preferenceSwitchYesNo?>(); set => SetMember(value); }
    public int? snmpDeviceIndex { get => GetMember<int?>(); set => SetMember(value); }
}
