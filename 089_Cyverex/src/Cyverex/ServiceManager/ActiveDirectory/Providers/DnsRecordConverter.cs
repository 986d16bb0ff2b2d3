/*
 * Turns raw binary DNS record and DNS property blobs into the schema's dnsRecord and dnsProperties
 * models. Both public methods first pass the bytes through a reflective reader that fills a struct
 * field by field from a BinaryReader, sizing arrays from SizeIs attributes or from the rest of the
 * stream. ConvertDnsRecord picks a model by record type and parses the record's Data bytes a
 * second time into a type-specific struct. ConvertDnsProperty folds many property blobs into one
 * object keyed by property id. Values stored in network byte order come out reversed from the
 * little-endian read and are corrected with swapEndianness.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.ActiveDirectory.Providers.Dns;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers;

/// <summary>
/// DNS record converter.
/// </summary>
/// <seealso cref="Contracts.IDnsRecordConverter" />
public class DnsRecordConverter : IDnsRecordConverter
{
    private readonly log4net.ILog log;

    /// <summary>
    /// Maps each primitive field type the reader supports to a BinaryReader call; BinaryReader
    /// always reads little-endian, which is why network-order values need swapEndianness
    /// afterwards. A primitive type missing here, such as long or bool, makes ConvertToStruct throw
    /// NotSupportedException.
    /// </summary>
    private static Dictionary<Type, Func<BinaryReader, object>> ReadTypeMap =
        new()
        {
            { typeof(int), br => br.ReadInt32() },
            { typeof(uint), br => br.ReadUInt32() },
            { typeof(ulong), br => br.ReadUInt64() },
            { typeof(ushort), br => br.ReadUInt16() },
            { typeof(byte), br => br.ReadByte() },
            { typeof(short), br => br.ReadInt16() }
        };

    /// <summary>
    /// Initializes a new instance of the <see cref="DnsRecordConverter"/> class.
    /// </summary>
    /// <param name="log">The log.</param>
    public DnsRecordConverter(log4net.ILog log)
    {
        this.log = log;
    }

    /// <inheritdoc />
    public dnsRecord ConvertDnsRecord(byte[] bytes)
    {
        dnsRecord dnsRecord = null;
        // The whole blob is read into DNS_RECORD; its Data field holds the type-specific payload
        // that the switch below decodes a second time.
        DNS_RECORD dns_r = ConvertToStruct<DNS_RECORD>(bytes);
        // The DNS_RECORD struct has static portions at the start, we will use it to get TTL and TimeStamp, but the record data is special.
        TimeSpan? ttl = dns_r.TtlSeconds == 0 ? null : TimeSpan.FromSeconds(swapEndianness(dns_r.TtlSeconds));
        // TimeStamp counts hours from the base date in the code, so 48 gives two days after it,
        // and zero leaves ts null; the TTL above also maps zero to null and otherwise byte-swaps,
        // e.g. bytes 00 00 0E 10 read as 0x100E0000 and swap to 3600 seconds.
        DateTime? ts = dns_r.TimeStamp == 0 ? null : new DateTime(1601, 1, 1).AddHours(dns_r.TimeStamp);
        // The numeric type selects both the model class and the struct layout used for Data;
        // values with no case fall to the default branch.
        dnsRecordType t = (dnsRecordType)dns_r.Type;
        switch (t)
        {
            case dnsRecordType.None:
                dnsRecord = new dnsRecordEMPTY();
                break;
            // IPAddress(byte[]) yields IPv4 text for a 4-byte Data and IPv6 text for 16 bytes; any
            // other length makes the constructor throw.
            case dnsRecordType.A:
                dnsRecord = new dnsRecordA
                {
                    ipAddress = new System.Net.IPAddress(dns_r.Data).ToString()
                };
                break;
            // All these types carry a single domain name, so they share one layout and one model,
            // dnsRecordPtr, and only the type set after the switch tells them apart.
            case dnsRecordType.NS:
            case dnsRecordType.PTR:
            case dnsRecordType.MD:
            case dnsRecordType.MF:
            case dnsRecordType.MB:
            case dnsRecordType.MG:
            case dnsRecordType.MR:
            case dnsRecordType.CNAME:
            case dnsRecordType.DNAME:
                var x = ConvertToStruct<DNS_COMPLEX_NAME>(dns_r.Data);
                dnsRecord = new dnsRecordPtr
                {
                    nameHost = x.Name
                };
                break;
            case dnsRecordType.SOA:
                // Every numeric SOA field is byte-swapped after the read; the four timing fields
                // are seconds, so a stored 900 becomes a 15-minute TimeSpan.
                var dns_soa = ConvertToStruct<DNS_RECORD_SOA>(dns_r.Data);
                dnsRecord = new dnsRecordSoa
                {
                    primaryServer = dns_soa.NamePrimaryServer.Name,
                    administrator = dns_soa.ZoneAdministratorEmail.Name,
                    serialNo = swapEndianness(dns_soa.SerialNo),
                    refresh = TimeSpan.FromSeconds(swapEndianness(dns_soa.Refresh)),
                    retry = TimeSpan.FromSeconds(swapEndianness(dns_soa.Retry)),
                    expire = TimeSpan.FromSeconds(swapEndianness(dns_soa.Expire)),
                    minimumTtl = TimeSpan.FromSeconds(swapEndianness(dns_soa.MinimumTtl))
                };
                break;
            case dnsRecordType.SRV:
                // Priority, weight and port are 16-bit and use the ushort overload, e.g. port
                // bytes 01 85 read as 0x8501 and swap to 0x0185, which is 389.
                var dns_s = ConvertToStruct<DNS_RECORD_SRV>(dns_r.Data);
                dnsRecord = new dnsRecordSrv
                {
                    priority = swapEndianness(dns_s.Priority),
                    weight = swapEndianness(dns_s.Weight),
                    port = swapEndianness(dns_s.Port),
                    nameTarget = dns_s.NameTarget.Name
                };
                break;
            // AAAA reuses dnsRecordA; the address family shows only in the text form and in the
            // record type.
            case dnsRecordType.AAAA:
                dnsRecord = new dnsRecordA
                {
                    ipAddress = new System.Net.IPAddress(dns_r.Data).ToString()
                };
                break;
            case dnsRecordType.MX:
                var dns_mx = ConvertToStruct<DNS_RECORD_MX>(dns_r.Data);
                dnsRecord = new dnsRecordMx
                {
                    priority = swapEndianness(dns_mx.Priority),
                    nameTarget = dns_mx.NameTarget.Name
                };
                break;
            // TEXT and HINFO both decode as a list of strings, each turned into an entry of the
            // text array by ToString.
            case dnsRecordType.TEXT:
            case dnsRecordType.HINFO:
                var txt_Val = ConvertToStruct<DNS_NAME_TXT>(dns_r.Data);
                dnsRecord = new dnsRecordTxt
                {
                    text = txt_Val.Strings.Select(s => s.ToString()).ToArray()
                };
                break;
            case dnsRecordType.WKS:
                // The WKS port bitmap is expanded into port numbers, and the protocol number is
                // cast straight to ipProtocol.
                var dns_wks = ConvertToStruct<DNS_RECORD_WKS>(dns_r.Data);
                dnsRecord = new dnsRecordWks
                {
                    ipAddress = new System.Net.IPAddress(dns_wks.IPAddress).ToString(),
                    ipProtocol = (ipProtocol)dns_wks.Protocol,
                    wellKnownPorts = ServicePortsFromBitmask(dns_wks.Services).ToArray()
                };
                break;
            default:
                // Types without a decoder keep their undecoded payload as raw bytes.
                dnsRecord = new dnsRecordDefault
                {
                    data = dns_r.Data
                };
                break;
        }

        if (dnsRecord != null)
        {
            // Header fields are applied after the switch so each branch only fills its
            // type-specific part.
            dnsRecord.type = t;
            dnsRecord.timeToLive = ttl;
            dnsRecord.timeStamp = ts;
        }

        return dnsRecord;
    }

    /// <inheritdoc />
    public dnsProperties ConvertDnsProperty(IEnumerable<byte[]> dnsPropertyBytes)
    {
        // One result object collects all blobs; ids without a case are ignored, and if an id
        // appears twice the later blob overwrites the earlier value.
        var propsObject = new dnsProperties();

        foreach (var raw_dns_p in dnsPropertyBytes)
        {
            var dns_p = ConvertToStruct<DNS_PROPERTY>(raw_dns_p);
            var p_id = (dsPropertyId)dns_p.Id;
            switch (p_id)
            {
                case dsPropertyId.ZoneType:
                    // Zone type is taken from the first data byte only.
                    propsObject.zoneType = (dnsZoneType)dns_p.Data[0];
                    break;
                case dsPropertyId.AllowUpdate:
                    // ToUInt reads according to the data length, so 1-, 2- and 4-byte encodings
                    // all decode, e.g. a single byte 1 yields 1.
                    propsObject.allowUpdate = (dnsZoneUpdate)ToUInt(dns_p.Data);
                    break;
                case dsPropertyId.SecureTime:
                    // SecureTime counts seconds from the base date, unlike the hour-based times;
                    // zero leaves secureTime unset.
                    var uTime = ToUlong(dns_p.Data);
                    if (uTime != 0)
                        propsObject.secureTime = new DateTime(1601, 1, 1).AddSeconds(uTime);
                    break;
                case dsPropertyId.NorefreshInterval:
                    propsObject.norefreshInterval = (int)ToUInt(dns_p.Data);
                    break;
                case dsPropertyId.RefreshInterval:
                    propsObject.refreshInterval = (int)ToUInt(dns_p.Data);
                    break;
                case dsPropertyId.AgingState:
                    propsObject.agingState = (dnsZoneAging)ToUInt(dns_p.Data);
                    break;
                case dsPropertyId.AgingEnabledTime:
                    // Aging enabled time counts hours from the same base; zero leaves the field
                    // unset.
                    var aTime = ToUInt(dns_p.Data);
                    if (aTime != 0)
                        propsObject.agingEnabledTime = new DateTime(1601, 1, 1).AddHours(aTime);
                    break;
                case dsPropertyId.ScavengingServersDa:
                    // The Da properties use DNS_ADDR_ARRAY, whose entries may be IPv4 or IPv6,
                    // while the plain variants below use IP4_ARRAY.
                    propsObject.scavengingServersDa = ConvertToStrings(ConvertToStruct<DNS_ADDR_ARRAY>(dns_p.Data));
                    break;
                case dsPropertyId.MasterServersDa:
                    propsObject.masterServersDa = ConvertToStrings(ConvertToStruct<DNS_ADDR_ARRAY>(dns_p.Data));
                    break;
                case dsPropertyId.AutoNsServersDa:
                    propsObject.autoNsServersDa = ConvertToStrings(ConvertToStruct<DNS_ADDR_ARRAY>(dns_p.Data));
                    break;
                case dsPropertyId.DeletedFromHostname:
                    // Decoded as UTF-16 little-endian; a terminating null character in the bytes
                    // stays in the string.
                    propsObject.deletedFromHostname = Encoding.Unicode.GetString(dns_p.Data);
                    break;
                case dsPropertyId.ScavengingServers:
                    propsObject.scavengingServers = ConvertToStrings(ConvertToStruct<IP4_ARRAY>(dns_p.Data));
                    break;
                case dsPropertyId.MasterServers:
                    propsObject.masterServers = ConvertToStrings(ConvertToStruct<IP4_ARRAY>(dns_p.Data));
                    break;
                case dsPropertyId.AutoNsServers:
                    propsObject.autoNsServers = ConvertToStrings(ConvertToStruct<IP4_ARRAY>(dns_p.Data));
                    break;
                case dsPropertyId.DcpromoConvert:
                    propsObject.dcPromoConvert = (dcPromoConvertFlag)ToUInt(dns_p.Data);
                    break;
                case dsPropertyId.NodeDbflags:
                    propsObject.nodeDbflags = (nodeDbflags)ToUInt(dns_p.Data);
                    break;
            }
        }

        return propsObject;
    }

    /// <summary>
    /// Widens by length in the machine's byte order: null or empty gives 0, one byte is returned as
    /// is, two bytes become a UInt16, four or more read only the first four; e.g. {0x10, 0x0E}
    /// gives 3600 on a little-endian machine.
    /// </summary>
    private static uint ToUInt(byte[] data)
    {
        if (data == null || data.Length == 0)
            return 0;
        if (data.Length == 1)
            return data[0];
        if (data.Length == 2)
            return BitConverter.ToUInt16(data);
        return BitConverter.ToUInt32(data);
    }

    /// <summary>
    /// A 64-bit read needs at least eight bytes; shorter data goes to ToUInt, so a 4-byte value
    /// still decodes.
    /// </summary>
    private static ulong ToUlong(byte[] data)
    {
        if (data == null || data.Length < 8)
            return ToUInt(data);
        return BitConverter.ToUInt64(data);
    }

    /// <summary>
    /// Address family 2 (AF_INET) selects the IPv4 bytes and any other value the IPv6 bytes; a null
    /// AddrArray yields null, not an empty array.
    /// </summary>
    private static string[] ConvertToStrings(DNS_ADDR_ARRAY dnsAddrArray) => dnsAddrArray.AddrArray?.Select(x =>
    {
        System.Net.IPAddress add = x.MaxSa.AddressFamily == 0x2 ? new System.Net.IPAddress(x.MaxSa.IPv4Address) : new System.Net.IPAddress(x.MaxSa.IPv6Address);
        return add.ToString();
    }).ToArray();

    /// <summary>
    /// Each entry goes through the IPAddress(long) constructor; a null AddrArray again yields null.
    /// </summary>
    private static string[] ConvertToStrings(IP4_ARRAY ip4Array) => ip4Array.AddrArray?.Select(a => new System.Net.IPAddress(a).ToString()).ToArray();
    
    /// <summary>
    /// Bits count from the most significant bit of each byte, so port = byte index * 8 + bit
    /// offset: a first byte 0x20 yields port 2 and a second byte 0x80 yields port 8. The sequence
    /// is lazy and is built only when the caller calls ToArray.
    /// </summary>
    private static IEnumerable<uint> ServicePortsFromBitmask(byte[] bitmask)
    {
        // Loop through each byte in the bitmask
        uint i = 0;
        foreach (byte b in bitmask)
        {
            // Loop through each bit in the current byte
            byte mask = 0b10000000;
            for (uint j = 0; j < 8; j++)
            {
                // If the bit is set, add its index to the list of service ports
                if ((b & mask) != 0)
                    yield return (i * 8) + j;

                // Shift the mask to the right by one bit
                mask >>= 1;
            }
            i++;
        }
    }

    /// <summary>
    /// Reverses the four bytes, e.g. 0x11223344 becomes 0x44332211; the masked parts never overlap,
    /// so adding them equals OR-ing them.
    /// </summary>
    private static uint swapEndianness(uint x) => ((x & 0x000000ff) << 24) +
                (           (x & 0x0000ff00) << 8) +
                (           (x & 0x00ff0000) >> 8) +
                (           (x & 0xff000000) >> 24);

    /// <summary>
    /// Swaps the two bytes, e.g. 0x1234 becomes 0x3412.
    /// </summary>
    private static ushort swapEndianness(ushort x) => (ushort)((((x) & 0xff) << 8) | (((x) & 0xff00) >> 8));
        

    /// <summary>
    /// Creates an instance of t and fills its public fields in the order GetFields returns them;
    /// nested structs and array elements recurse with the same reader, so one stream position is
    /// shared across all levels.
    /// </summary>
    private static object ConvertToStruct(BinaryReader br, Type t)
    {
        object s = Activator.CreateInstance(t);
        foreach (FieldInfo field in s.GetType().GetFields())
        {
            // Once the stream is used up the remaining fields keep their defaults, so a short blob
            // gives a partly filled struct rather than an error.
            if (br.BaseStream.Position == br.BaseStream.Length)
                break;

            if (field.FieldType == typeof(byte[]))
            {
                // Handle byte arrays as special case.
                // A byte array can have different meanings, it can be raw data of a single field, or if its [SizeIs(n)] it is
                // the byte storage of an array structure (since a regular byte[] would be interpreted as an IntPtr by the DllImport and not actually serialized).
                // So for that later case we ignore the array part and just want to serialize its size, but for the other case it's important
                // to set the field value correctly.
                var attrib = field.GetCustomAttributes(typeof(SizeIsAttribute), true).Cast<SizeIsAttribute>().FirstOrDefault();
                // A named SizeIs takes the length from another field of the same instance, which
                // must come earlier in field order or it still reads zero; without a name the
                // fixed Size applies. Each byte[] field is expected to carry SizeIs.
                int size = attrib.Name != null
                    ? Convert.ToInt32(s.GetType().GetField(attrib.Name).GetValue(s))
                    : attrib.Size;
                // ReadBytes returns fewer bytes than requested when the stream ends first, so the
                // array can be shorter than size.
                field.SetValue(s, br.ReadBytes(size));

            }
            else if (field.FieldType.IsArray)
            {
                //unwrap the type we need to create an array for.
                var elemType = field.FieldType.GetElementType();

                // Helper method to read a single item from containing type (primitive or struct).
                object ReadElement()
                {
                    // Primitive elements use the reader map; any other element type is decoded as
                    // a nested struct.
                    var hasReader = ReadTypeMap.TryGetValue(elemType, out Func<BinaryReader, object> read);
                    return hasReader
                        ? read(br)
                        : ConvertToStruct(br, elemType);
                }

                // Check if the array is fixed size or dynamically sized (we need to count to find out)                    
                var attrib = field.GetCustomAttributes(typeof(SizeIsAttribute), true).Cast<SizeIsAttribute>().FirstOrDefault();
                if (attrib != null)
                {
                    // Only the attribute's Name is used here, so the element count must come from
                    // a field already read.
                    int size = Convert.ToInt32(s.GetType().GetField(attrib.Name).GetValue(s));
                    Array arr = Array.CreateInstance(elemType, size);
                    for (int i = 0; i < size; i++)
                    {
                        object el = ReadElement();
                        arr.SetValue(el, i);
                    }
                    field.SetValue(s, arr);
                }
                else
                {
                    // convert stream into list to determine size.
                    List<object> list = new List<object>();
                    // Without SizeIs the array takes the rest of the stream, so such a field ends
                    // the struct and the end-of-stream check skips later fields.
                    while (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        object el = ReadElement();
                        list.Add(el);
                    }

                    // copy list into an array of type of elemType
                    int index = 0;
                    // The list is copied into an array of the exact element type because the field
                    // needs, e.g., uint[] and not object[].
                    Array arr = Array.CreateInstance(elemType, list.Count);
                    foreach (var item in list)
                    {
                        arr.SetValue(item, index++);
                    }
                    field.SetValue(s, arr);
                }                    
            }
            else if (field.FieldType.IsPrimitive == false)
            {
                // Non-primitive fields, such as nested structs, recurse with the same reader.
                field.SetValue(s, ConvertToStruct(br, field.FieldType));
            }
            else
            {
                var hasReader = ReadTypeMap.TryGetValue(field.FieldType, out Func<BinaryReader, object> read);
                if (hasReader)
                {
                    field.SetValue(s, read(br));
                }
                else
                {
#pragma warning disable S112 // General exceptions should never be thrown
                    // An unsupported primitive fails the whole conversion, because skipping it
                    // would misalign every later field.
                    throw new NotSupportedException($"{field.FieldType} is not supported");
#pragma warning restore S112 // General exceptions should never be thrown
                }
            }
        }

        return s;
    }

    /// <summary>
    /// Each call wraps the bytes in a new stream at position 0, so nested payloads such as Data are
    /// decoded with a separate call from their own start.
    /// </summary>
    private static T ConvertToStruct<T>(byte[] bytes) where T : new() => (T)ConvertToStruct(new BinaryReader(new MemoryStream(bytes)), typeof(T));
}
