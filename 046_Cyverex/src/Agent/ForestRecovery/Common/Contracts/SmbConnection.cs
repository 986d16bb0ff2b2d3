/*
 * One SMB connection as listed by IWNetService.GetSmbConnections.
 */
namespace Cyverex.Agent.ForestRecovery.Common.Contracts
{
    public class SmbConnection
    {
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string UserName;
    }
}
