/*
 * Hands out free private IPv4 addresses inside one subnet, given in address/prefix-length form, by
 * tracking a set of addresses already in use. Callers seed the set from the EC2 network interfaces
 * of a subnet and from extra address lists, then call Allocate. Allocate scans the subnet as
 * unsigned integers for the first address not in the set and records it, so later calls never
 * return it again.
 */
using Amazon.EC2;
using Amazon.EC2.Model;

using Cyverex.ServiceManager.Common.Contracts;

using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Cloud.AWS;
using Cyverex.ServiceManager.Common.Contracts.Extensions;

internal class AwsIpAddressGenerator
{
    private readonly string _subnet;

    /// <summary>
    /// Holds every address that is loaded, added or handed out; its count also sets where Allocate
    /// begins scanning.
    /// </summary>
    private readonly HashSet<string> _addresses = new HashSet<string>();

    public AwsIpAddressGenerator(string subnet)
    {
        _subnet = subnet;
    }

    public async Task LoadExistingAddresses(AmazonEC2Client client, string subnetId, CancellationToken cancellationToken)
    {
        // A null or empty subnet id loads nothing, so only addresses passed to AddAddresses count
        // as taken.
        if (!string.IsNullOrEmpty(subnetId))
        {
            var networkInterfaces = await client.Paginators.DescribeNetworkInterfaces(new DescribeNetworkInterfacesRequest
            {
                Filters = new()
                {
                    new()
                    {
                        Name = "subnet-id",
                        Values = new() { subnetId }
                    }
                }
            })
            .NetworkInterfaces
            .ToListAsync(cancellationToken);

            // All result pages are read; unlike AddAddresses, these addresses are not checked
            // against the subnet.
            _addresses.UnionWith(networkInterfaces.SelectMany(x => x.PrivateIpAddresses).Select(x => x.PrivateIpAddress));
        }
    }

    public void AddAddresses(IEnumerable<string> addresses)
    {
        // Addresses outside the subnet are dropped because Allocate could never pick them anyway.
        _addresses.UnionWith(addresses.Where(x => IpAddressHelper.IsAddressInSubnet(x, _subnet)));
    }

    public string Allocate()
    {
        (string address, int size) = IpAddressHelper.SplitRange(_subnet);

        uint startAddress = IpAddressHelper.ToUInt32IpAddress(address);
        uint endAddress = startAddress + (uint.MaxValue >> size);

        var allocatedAddress = AllocateInRange(startAddress + 5 + (uint)_addresses.Count, endAddress - 1);
        if (string.IsNullOrEmpty(allocatedAddress))
        {
            // When the upper part is full, the gap below the first starting point is searched.
            allocatedAddress = AllocateInRange(startAddress + 5, Math.Min(startAddress + 5 + (uint)_addresses.Count, endAddress - 1));

            if (string.IsNullOrEmpty(allocatedAddress))
            {
                throw new Exception(Errors.AwsSite_NoAvailableIpInSubnet);
            }
        }

        return allocatedAddress;
    }

    private string AllocateInRange(uint start, uint end)
    {
        for (uint i = start; i <= end; i++)
        {
            var candidate = IpAddressHelper.FromUInt32IpAddress(i);
            if (!_addresses.Contains(candidate))
            {
                // The candidate is recorded before it is returned, so the next Allocate cannot
                // pick it again.
                _addresses.Add(candidate);

                return candidate;
            }
        }

        // An empty string means no free address, including when start is past end; Allocate turns
        // this into an exception.
        return "";
    }
}
