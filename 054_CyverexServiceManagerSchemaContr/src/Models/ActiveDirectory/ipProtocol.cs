/*
 * Byte protocol numbers: TCP is 6 and UDP is 17, as in IP headers.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum ipProtocol : byte
{
    TCP = 6,
    UDP = 17
}
