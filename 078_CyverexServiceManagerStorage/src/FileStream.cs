using System;
using System.IO;
using log4net;

namespace Cyverex.ServiceManager.Storage;

/// <summary>
/// A file stream of the media store that calls back once it is closed, so the caller can report
/// the file as it stands after writing.
/// </summary>
public class FileStream : System.IO.FileStream
{
    private readonly ILog logger;
    private Action onClose;

    public FileStream(string path, FileMode mode, FileAccess access, FileShare share, ILog logger, Action onClose)
        : base(path, mode, access, share)
    {
        this.logger = logger;
        this.onClose = onClose;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        var callback = onClose;
        onClose = null;
        if (callback != null)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                logger?.Warn($"Close callback of '{Name}' failed", ex);
            }
        }
    }
}
