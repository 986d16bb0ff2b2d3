/*
 * Pairs media metadata with its content stream; disposing it disposes the content, if there is
 * any.
 */
using System;
using System.IO;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class MediaStream : IDisposable
    {
        public MediaInfo Info { get; set; }
        public Stream Content { get; set; }
        public void Dispose()
        {
            Content?.Dispose();
        }
    }
}
