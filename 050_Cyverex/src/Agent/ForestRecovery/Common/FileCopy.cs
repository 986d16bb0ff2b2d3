using System.IO;
using Cyverex.Agent.Contracts;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using log4net;

namespace Cyverex.Agent.ForestRecovery.Common
{
    /// <summary>
    /// Copies a file in blocks, reporting the progress of large files to the operation context and
    /// stopping between blocks when Cancel is called or the operation is cancelled. The target's
    /// folder is created first; a partly written target is removed when the copy does not finish.
    /// </summary>
    public class FileCopy : IFileCopy
    {
        private const int BlockSize = 1 << 20;
        private readonly ILog _log;
        private volatile bool _cancelled;

        public FileCopy(ILog log)
        {
            _log = log;
        }

        public void CopyEx(string sourceFilePath, string targetFilePath, IOperationContext context, bool failIfExists = false)
        {
            _cancelled = false;
            _log.Debug($"CopyEx {sourceFilePath} => {targetFilePath}");
            var directory = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var created = false;
            var finished = false;
            try
            {
                using (var source = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, BlockSize, FileOptions.SequentialScan))
                using (var target = new FileStream(targetFilePath, failIfExists ? FileMode.CreateNew : FileMode.Create, FileAccess.Write, FileShare.None, BlockSize))
                {
                    created = true;
                    var buffer = new byte[BlockSize];
                    long copied = 0;
                    var lastPercent = -1;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (_cancelled)
                        {
                            throw new OperationCanceledException($"Copying {sourceFilePath} was cancelled");
                        }
                        context?.ThrowIfCancelled();
                        target.Write(buffer, 0, read);
                        copied += read;

                        var percent = source.Length == 0 ? 100 : (int)(copied * 100 / source.Length);
                        if (source.Length > BlockSize && percent != lastPercent)
                        {
                            lastPercent = percent;
                            context?.ReportProgress(Path.GetFileName(sourceFilePath), $"{copied} / {source.Length}", percent, targetFilePath);
                        }
                    }
                }
                File.SetLastWriteTimeUtc(targetFilePath, File.GetLastWriteTimeUtc(sourceFilePath));
                finished = true;
            }
            finally
            {
                if (!finished && created)
                {
                    TryDelete(targetFilePath);
                }
            }
        }

        public void Cancel()
        {
            _cancelled = true;
        }

        private void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                _log.Warn($"Unable to delete the partial copy {path}", e);
            }
        }
    }
}
