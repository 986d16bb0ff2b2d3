/*
 * Turns raw bytes into model objects: one byte array into a dnsRecord, and a sequence of byte
 * arrays into one dnsProperties.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    public interface IDnsRecordConverter
    {
        dnsRecord ConvertDnsRecord(byte[] bytes);

        dnsProperties ConvertDnsProperty(IEnumerable<byte[]> dnsPropertyBytes);
    }
}
