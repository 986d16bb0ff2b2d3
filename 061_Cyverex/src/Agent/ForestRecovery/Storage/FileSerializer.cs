using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using System.IO;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    public class FileSerializer : IFileSerializer
    {
        private ILog _log;

        public FileSerializer(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Resolves the name against the current directory; an absolute name replaces that base in
        /// Path.Combine. A missing file is ignored.
        /// </summary>
        public void Remove(string fileName)
        {
            _log.Info($"Removing {fileName}");
            var path = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
