/*
 * Describes DNS zone settings and DNS resource records as GraphObject subclasses backed by
 * GetMember and SetMember. dnsProperties holds a zone's type, update, aging and server-list
 * settings. The abstract dnsRecord carries the record type, an optional TTL and an optional
 * timestamp shared by every record class. Each concrete record adds its own data fields and
 * overrides ToString to give a short text form, and none of them sets an object type in a
 * constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class dnsProperties : GraphObject
{
    public dnsZoneType zoneType { get { return GetMember<dnsZoneType>(); } set { SetMember(value); } }

    public dnsZoneUpdate allowUpdate { get { return GetMember<dnsZoneUpdate>(); } set { SetMember(value); } }

    public DateTime secureTime { get { return GetMember<DateTime>(); } set { SetMember(value); } }

    public int norefreshInterval { get { return GetMember<int>(); } set { SetMember(value); } }
    public int refreshInterval { get { return GetMember<int>(); } set { SetMember(value); } }

    public dnsZoneAging agingState { get { return GetMember<dnsZoneAging>(); } set { SetMember(value); } }
    public string[] scavengingServers { get { return GetMember<string[]>(); } set { SetMember(value); } }
    public DateTime agingEnabledTime { get { return GetMember<DateTime>(); } set { SetMember(value); } }

    public string deletedFromHostname { get { return GetMember<string>(); } set { SetMember(value); } }
    public string[] masterServers { get { return GetMember<string[]>(); } set { SetMember(value); } }
    public string[] autoNsServers { get { return GetMember<string[]>(); } set { SetMember(value); } }

    public dcPromoConvertFlag dcPromoConvert { get { return GetMember<dcPromoConvertFlag>(); } set { SetMember(value); } }
    public string[] scavengingServersDa { get { return GetMember<string[]>(); } set { SetMember(value); } }
    public string[] masterServersDa { get { return GetMember<string[]>(); } set { SetMember(value); } }
    public string[] autoNsServersDa { get { return GetMember<string[]>(); } set { SetMember(value); } }
    public nodeDbflags nodeDbflags { get { return GetMember<nodeDbflags>(); } set { SetMember(value); } }

}

/// <summary>
/// timeToLive and timeStamp are nullable, so an unset value stays null instead of becoming a zero
/// span or the minimum date.
/// </summary>
public abstract class dnsRecord : GraphObject
{
    public dnsRecordType type { get { return GetMember<dnsRecordType>(); } set { SetMember(value); } }

    public TimeSpan? timeToLive { get { return GetMember<TimeSpan?>(); } set { SetMember(value); } }

    public DateTime? timeStamp { get { return GetMember<DateTime?>(); } set { SetMember(value); } }

}

public class dnsRecordDefault : dnsRecord
{
    public byte[] data { get { return GetMember<byte[]>(); } set { SetMember(value); } }

    /// <summary>
    /// Prints the record type, then the raw bytes as hex pairs joined by dashes, so bytes 0x0A and
    /// 0xFF give "{type}: 0A-FF". BitConverter.ToString throws ArgumentNullException when data is
    /// null.
    /// </summary>
    public override string ToString()
    {
        return $"{type}: {BitConverter.ToString(data)}";
    }
}

public class dnsRecordEMPTY : dnsRecord
{

    /// <summary>
    /// This record type has no data fields, so only the record type is printed.
    /// </summary>
    public override string ToString()
    {
        return $"{type}";
    }
}

public class dnsRecordA : dnsRecord
{
    public string ipAddress { get { return GetMember<string>(); } set { SetMember(value); } }

    /// <summary>
    /// Returns ipAddress unchanged, so the result is null when no address was set.
    /// </summary>
    public override string ToString()
    {
        return ipAddress;
    }
}

public class dnsRecordSoa : dnsRecord
{
    public long serialNo { get { return GetMember<long>(); } set { SetMember(value); } }

    public TimeSpan refresh { get { return GetMember<TimeSpan>(); } set { SetMember(value); } }

    public TimeSpan retry { get { return GetMember<TimeSpan>(); } set { SetMember(value); } }

    public TimeSpan expire { get { return GetMember<TimeSpan>(); } set { SetMember(value); } }

    public TimeSpan minimumTtl { get { return GetMember<TimeSpan>(); } set { SetMember(value); } }

    public string primaryServer { get { return GetMember<string>(); } set { SetMember(value); } }

    public string administrator { get { return GetMember<string>(); } set { SetMember(value); } }

    /// <summary>
    /// Fields print in a fixed order that differs from their declaration order: serial, primary
    /// server, administrator, expire, minimum TTL, refresh, retry. For example, serial 5 with a
    /// one-hour expire gives "[5][primaryServer][administrator][01:00:00]...", with each TimeSpan
    /// in its default hh:mm:ss form.
    /// </summary>
    public override string ToString()
    {
        return $"[{serialNo}][{primaryServer}][{administrator}][{expire}][{minimumTtl}][{refresh}][{retry}]";
    }
}
public class dnsRecordPtr : dnsRecord
{
    public string nameHost { get { return GetMember<string>(); } set { SetMember(value); } }

    public override string ToString()
    {
        return nameHost;
    }
}

public class dnsRecordSrv : dnsRecord
{
    public int priority { get { return GetMember<int>(); } set { SetMember(value); } }

    public int weight { get { return GetMember<int>(); } set { SetMember(value); } }

    public int port { get { return GetMember<int>(); } set { SetMember(value); } }

    public string nameTarget { get { return GetMember<string>(); } set { SetMember(value); } }

    /// <summary>
    /// Priority 10, weight 5, port 389 and a target of host give "[10][5][389][host]".
    /// </summary>
    public override string ToString()
    {
        return $"[{priority}][{weight}][{port}][{nameTarget}]";
    }

}

public class dnsRecordMx : dnsRecord
{

    public int priority { get { return GetMember<int>(); } set { SetMember(value); } }

    public string nameTarget { get { return GetMember<string>(); } set { SetMember(value); } }

    public override string ToString()
    {
        return $"[{priority}][{nameTarget}]";
    }
}

public class dnsRecordTxt : dnsRecord
{
    public string[] text { get { return GetMember<string[]>(); } set { SetMember(value); } }

    public override string ToString()
    {
        // Each string becomes its own line, joined by CRLF, so {"a", "b"} gives "a\r\nb". A null
        // array throws ArgumentNullException.
        return string.Join("\r\n",text);
    }
}

public class dnsRecordWks : dnsRecord
{
    public string ipAddress { get { return GetMember<string>(); } set { SetMember(value); } }

    public ipProtocol ipProtocol { get { return GetMember<ipProtocol>(); } set { SetMember(value); } }

    public uint [] wellKnownPorts { get { return GetMember<uint []>(); } set { SetMember(value); } }

    /// <summary>
    /// Ports are joined with single spaces through the generic string.Join overload, so ports 53
    /// and 80 end the text with "[53 80]". A null wellKnownPorts throws ArgumentNullException.
    /// </summary>
    public override string ToString()
    {
        return $"[{ipAddress}][{ipProtocol}][{string.Join(" ", wellKnownPorts)}]";
    }
}
