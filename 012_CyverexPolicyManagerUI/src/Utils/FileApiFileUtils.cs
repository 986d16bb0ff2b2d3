using System.IO;
using Cyverex.PolicyManager.Common.FileApi;

namespace Cyverex.PolicyManagerUI.Utils
{
    /// <summary>
    /// FileApiFile pairs for the console's server-file dialogs: a local file to upload into a folder of the service,
    /// or a file of the service ("{root}/folder/name") to download into the user's temporary folder; both read and
    /// write through the connection's file API.
    /// </summary>
    internal static class FileApiFileUtils
    {
        public static FileApiFile CreateLocal(string localPath, string remoteFolder, CommunicationMgr communicationMgr)
        {
            return new FileApiFile(Path.GetFileName(localPath), remoteFolder, Path.GetDirectoryName(localPath),
                new FileApiDownloader(communicationMgr.ReadFile), new FileApiUploader(communicationMgr.WriteFile));
        }

        public static FileApiFile CreateRemote(string remotePath, CommunicationMgr communicationMgr)
        {
            return new FileApiFile(Path.GetFileName(remotePath), Path.GetDirectoryName(remotePath), Path.GetTempPath(),
                new FileApiDownloader(communicationMgr.ReadFile), new FileApiUploader(communicationMgr.WriteFile));
        }
    }
}
