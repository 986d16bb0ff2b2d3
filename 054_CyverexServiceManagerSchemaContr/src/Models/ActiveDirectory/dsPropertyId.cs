/*
 * Property ids with implicit steps: AllowUpdate is 2, AgingEnabledTime 18, MasterServers 129 and
 * AutoNsServersDa 146; declaration order is not numeric order.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public enum dsPropertyId : uint
{
    ZoneType = 1,
    AllowUpdate,
    SecureTime = 8,
    NorefreshInterval = 16,
    RefreshInterval = 32,
    AgingState = 64,
    ScavengingServers = 17,
    AgingEnabledTime,
    DeletedFromHostname = 128,
    MasterServers,
    AutoNsServers,
    DcpromoConvert,
    ScavengingServersDa = 144,
    MasterServersDa,
    AutoNsServersDa,
    NodeDbflags = 256
}
