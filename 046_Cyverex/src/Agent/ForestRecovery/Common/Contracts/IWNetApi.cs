using System;
using System.Runtime.InteropServices;
using System.Text;
using Cyverex.Agent.ForestRecovery.Common.Native;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    /// <summary>
    /// Resource scope.
    /// </summary>
    public enum ResourceScope : int
    {
        /// <summary>
        /// Enumerate currently connected resources.
        /// </summary>
        RESOURCE_CONNECTED = 1,

        /// <summary>
        /// Enumerate all resources on the network.
        /// </summary>
        RESOURCE_GLOBALNET,

        /// <summary>
        /// Enumerate remembered (persistent) connections.
        /// </summary>
        RESOURCE_REMEMBERED,

        /// <summary>
        /// Enumerate recently-used connections
        /// </summary>
        RESOURCE_RECENT,

        /// <summary>
        /// Enumerate all resources of this node.
        /// </summary>
        RESOURCE_CONTEXT
    }

    /// <summary>
    /// Resource type.
    /// </summary>
    public enum ResourceType : int
    {
        /// <summary>
        /// Any connection is of interest.
        /// </summary>
        RESOURCETYPE_ANY = 0,

        /// <summary>
        /// Disk connections.
        /// </summary>
        RESOURCETYPE_DISK,

        /// <summary>
        /// Print connections.
        /// </summary>
        RESOURCETYPE_PRINT,

        /// <summary>
        /// Reserved.
        /// </summary>
        RESOURCETYPE_RESERVED
    }

    /// <summary>
    /// Resource display type.
    /// </summary>
    public enum ResourceDisplayType : int
    {
        /// <summary>
        /// Generic display type.
        /// </summary>
        RESOURCEDISPLAYTYPE_GENERIC = 0,

        /// <summary>
        /// Domain.
        /// </summary>
        RESOURCEDISPLAYTYPE_DOMAIN,

        /// <summary>
        /// Server.
        /// </summary>
        RESOURCEDISPLAYTYPE_SERVER,

        /// <summary>
        /// A network share resource.
        /// </summary>
        RESOURCEDISPLAYTYPE_SHARE,

        /// <summary>
        /// A file.
        /// </summary>
        RESOURCEDISPLAYTYPE_FILE,

        /// <summary>
        /// A group of resources.
        /// </summary>
        RESOURCEDISPLAYTYPE_GROUP,

        /// <summary>
        /// Network
        /// </summary>
        RESOURCEDISPLAYTYPE_NETWORK,

        /// <summary>
        /// Root of the enumeration.
        /// </summary>
        RESOURCEDISPLAYTYPE_ROOT,

        /// <summary>
        /// Administrative Share.
        /// </summary>
        RESOURCEDISPLAYTYPE_SHAREADMIN,

        /// <summary>
        /// A directory.
        /// </summary>
        RESOURCEDISPLAYTYPE_DIRECTORY,

        /// <summary>
        /// A tree of resources.
        /// </summary>
        RESOURCEDISPLAYTYPE_TREE,

        /// <summary>
        /// NDS container.
        /// </summary>
        RESOURCEDISPLAYTYPE_NDSCONTAINER
    }

    /// <summary>
    /// Resource usage.
    /// </summary>
    public enum ResourceUsage : int
    {
        /// <summary>
        /// No usage filter: with RESOURCE_CONNECTED, WNetOpenEnum ignores the usage.
        /// </summary>
        None = 0,

        /// <summary>
        /// The resource is a connectable resource.
        /// </summary>
        RESOURCEUSAGE_CONNECTABLE = 0x00000001,

        /// <summary>
        /// The resource is a container resource.
        /// </summary>
        RESOURCEUSAGE_CONTAINER = 0x00000002,

        /// <summary>
        /// The resource is not a local device.
        /// </summary>
        RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,

        /// <summary>
        /// The resource is a sibling.
        /// </summary>
        RESOURCEUSAGE_SIBLING = 0x00000008,

        /// <summary>
        /// The resource is attached.
        /// </summary>
        RESOURCEUSAGE_ATTACHED = 0x00000010,

        /// <summary>
        /// Connectable, container and attached resources.
        /// </summary>
        RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED)
    }

    /// <summary>
    /// Provides access to Win32 managed-unmanaged API.
    /// </summary>
    public interface IWNetApi
    {
        /// <summary>
        /// Connects to a network resource.
        /// </summary>
        /// <param name="netResource">
        /// A NETRESOURCE structure that specifies details of the proposed connection,
        /// such as information about the network resource, local device, and network resource provider.
        /// </param>
        /// <param name="password">
        /// The password. If null, the function uses the password from the user profile.
        /// If empty, the function does not use a password.
        /// </param>
        /// <param name="userName">
        /// The name of the user for the connection. If null, the function uses the default user name.
        /// </param>
        /// <param name="flags">
        /// Type of connection you want to make. This parameter can be one or more of following values.
        /// </param>
        Win32Error WNetAddConnection(ref NETRESOURCE netResource, string password, string userName, int flags);

        /// <summary>
        /// Cancels an existing network connection.
        /// </summary>
        /// <param name="shareName">
        /// Pointer to a constant null-terminated string that specifies name of either the redirected
        /// local device or the remote network resource to disconnect from.
        /// </param>
        /// <param name="force">
        /// If true, the function should force the cancellation of the network connection even if there
        /// are open files or jobs. Otherwise, the function should fail if open files or jobs are found.
        /// </param>
        Win32Error WNetCancelConnection(string shareName, bool force);

        /// <summary>
        /// Retrieves the current default user name, or the user name used to establish a network connection.
        /// </summary>
        /// <param name="shareName">
        /// Pointer to a constant null-terminated string that specifies the name of a network resource
        /// about which the user name is requested. If this parameter is NULL, the function retrieves
        /// the default, or primary, user name, which is the name being used currently to make
        /// network connections.
        /// </param>
        /// <param name="buffUserName">
        /// Pointer a string buffer. When this method returns, contains a pointer to a buffer.
        /// The format of the buffer contents depends on the value of the shareName parameter.
        /// If shareName is null, this buffer receives the name of the default user.
        /// Otherwise, it receives the name of the user used to make the connection to the network resource.
        /// </param>
        /// <param name="nLength">
        /// Length, in characters, of buffer buffUserName.
        /// If the length is insufficient to hold the user name, the function fails and returns the required length of the buffer.
        /// </param>
        Win32Error WNetGetUser(string shareName, StringBuilder buffUserName, ref uint nLength);

        /// <summary>
        /// Starts an enumeration of network resources or existing connections.
        /// </summary>
        /// <param name="scope">
        /// Scope of the enumeration. This parameter and other parameters determine whose resources
        /// are enumerated and which resources are returned in the buffer.
        /// This parameter can be one of the values contained in the ResourceScope enumeration.
        /// </param>
        /// <param name="type">
        /// This parameter type one of Resource values. This specifies a filter for resource
        /// by type; to examine all resources regardless of type, set this value to RESOURCETYPE_ANY.
        /// </param>
        /// <param name="usage">
        /// Combination of ResourceUsage enumeration flags. This specifies a filter for resources
        /// by usage; to examine all resources regardless of usage, set this value to 0 (zero).
        /// </param>
        /// <param name="pNetResource">
        /// If scope is RESOURCE_GLOBALNET, this parameter must point to a NETRESOURCE structure,
        /// which specifies the container to enumerate. If this parameter is NULL, the function
        /// enumerates top-level network resources. If scope is not RESOURCE_GLOBALNET, this
        /// parameter must be NULL.
        /// </param>
        /// <param name="hEnumHandlde">
        /// Receives a handle that identifies the enumeration.
        /// </param>
        Win32Error WNetOpenEnum(ResourceScope scope, ResourceType type, ResourceUsage usage, IntPtr pNetResource, out SafeHandle hEnumHandlde);

        /// <summary>
        /// Continues an enumeration of network resources.
        /// </summary>
        /// <param name="hEnum">
        /// Enumeration handle obtained with a previous call to the WNetOpenEnum function.
        /// </param>
        /// <param name="bufferSize">
        /// The size, in bytes, of the pBuffer buffer. If the buffer is too small
        /// to receive all the entries, this size is the required buffer size.
        /// </param>
        Win32Error WNetEnumResource(SafeHandle hEnum, ref uint cCount, IntPtr pBuffer, ref uint bufferSize);
    }

    /// <summary>
    /// The layout must match the Win32 NETRESOURCE structure: sequential fields in this order with
    /// Unicode strings. Reordering, adding or retyping fields corrupts the data passed to the WNet
    /// functions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NETRESOURCE
    {
        /// <summary>
        /// Each enum is declared as int so it keeps the 4-byte size the native structure uses for
        /// these fields.
        /// </summary>
        public ResourceScope Scope;
        public ResourceType Type;
        public ResourceDisplayType DisplayType;
        public ResourceUsage Usage;
        /// <summary>
        /// Under CharSet.Unicode these strings marshal as pointers to UTF-16 strings; null is
        /// passed as a null pointer.
        /// </summary>
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }
}
