/*
 * Sends the whole content as one base64 string through the supplied write delegate, without
 * chunking. Base64 adds about a third to the size, since every 3 bytes become 4 characters.
 */
using System;

namespace Cyverex.PolicyManager.Common.FileApi
{
    public sealed class FileApiUploader
    {
        private readonly Action<FileApiFileContentInfo> writeFileFunc;

        public FileApiUploader(Action<FileApiFileContentInfo> writeFileFunc)
        {
            this.writeFileFunc = writeFileFunc;
        }

        public void Upload(string path, byte[] content)
        {
            var fileInfo = new FileApiFileContentInfo()
            {
                Content = Convert.ToBase64String(content),
                Path = path
            };

            writeFileFunc(fileInfo);
        }
    }
}
