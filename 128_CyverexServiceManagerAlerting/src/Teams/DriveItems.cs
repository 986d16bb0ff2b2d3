/*
 * Uploads a file, either read from a local path or remote location or given as bytes, into a drive
 * folder through a resumable upload session, and returns the resulting drive item.
 * UploadStreamAsync resolves the folder, opens a session with CreateSessionAsync, then sends the
 * stream in fixed-size chunks with UploadChunkAsync until a response reports completion. Once a
 * chunk completes the upload, it fetches the finished item by id with GetFileItemsAsync. Folder
 * paths and item lookups go through the injected request service. Chunk PUTs go straight to the
 * session URL.
 */
using System.Net;
using System.Net.Http;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models.Common;
using Flurl.Http;
using IDriveItems = Cyverex.ServiceManager.Alerting.Contracts.IDriveItems;
using ISchema = Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject;
using Cyverex.ServiceManager.Office365.Contracts.Models.OneDrive;
using Cyverex.ServiceManager.Provider.Contracts;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Alerting.Teams
{
    public class DriveItems : IDriveItems
    {
        private readonly log4net.ILog logger;
        private readonly IRequestService requestService;
        private readonly IQueryFactory queryFactory;


        public DriveItems(log4net.ILog logger, IRequestService requestService, IQueryFactory queryFactory)
        {
            this.logger = logger;
            this.queryFactory = queryFactory;
            this.requestService = requestService;
        }

        /// <summary>
        /// The stream is disposed only after the chunked upload has finished or thrown.
        /// </summary>
        public async Task<BaseItem> UploadFileAsync(string driveFolder, string name, string location)
        {
            using var stream = await OpenFileStreamAsync(location);

            return await UploadStreamAsync(driveFolder, name, stream);
        }

        public async Task<BaseItem> UploadFileAsync(string driveFolder, string name, byte[] content)
        {
            using var stream = new MemoryStream(content);

            return await UploadStreamAsync(driveFolder, name, stream);
        }

        /// <summary>
        /// Returns null when the stream runs out before any chunk response reports completion.
        /// </summary>
        private async Task<BaseItem> UploadStreamAsync(string folderPath, string name, Stream stream)
        {
            // The length is read once and sent as the total size in every Content-Range header, so
            // the stream must report its full length before reading starts.
            var totalLength = stream.Length;

            logger.Info($"Uploading {name}. Size: {totalLength} Drive folder: {folderPath}");

            // The resolved folder supplies both the parent item id and parentReference.driveId
            // used by the session and the final lookup.
            var driveFolder = await requestService.GetAsync<BaseItem>(folderPath);

            var url = await CreateSessionAsync(driveFolder, name);

            // Each chunk is 320 * 1024 = 327680 bytes; the buffer is reused, so only the first
            // read bytes of it are sent each time.
            const int chunkSize = 320 * 1024;
            var chunk = new byte[chunkSize];
            var skip = 0;

            while (true)
            {
                var read = await stream.ReadAsync(chunk, 0, chunk.Length);

                if (read <= 0)
                    break;

                // For a 500000-byte file the first call sends bytes 0-327679/500000 with skip 0;
                // the second sends bytes 327680-499999/500000 with skip 327680.
                var (completed, fileId) = await UploadChunkAsync(url, chunk, read, skip, totalLength);

                if (completed)
                    return await GetFileItemsAsync(driveFolder, fileId);

                // skip advances by what was actually read, so a short read still yields a
                // contiguous range for the next chunk.
                skip += read;
            }

            return null;
        }
        private async Task<Stream> OpenFileStreamAsync(string location)
        {
            // A fully qualified path or an existing relative file is opened locally; anything else
            // is fetched through the request service.
            if (Path.IsPathFullyQualified(location) || File.Exists(location))
                return new FileStream(location, FileMode.Open, FileAccess.Read);
            else
            {
                var data = await requestService.GetStreamAsync(location, readOnly: true);

                return data.Content;
            }
        }

        private async Task<BaseItem> GetFileItemsAsync(BaseItem folder, string id )
        {            
            // The tenant prefix is taken from the folder's own object path so the item lookup
            // targets the same tenant as the folder.
            var tenant = queryFactory.CreatePath(folder.GetObjectPath()).GetTenantPath();
            var path = GraphPath.Build(tenant, "drives", folder.parentReference.driveId, "items", id);

            var files = await requestService.GetAsync<BaseItem>(path);

            return files;
        }

        private async Task<string> CreateSessionAsync(BaseItem folder, string name)
        {
            var tenant = queryFactory.CreatePath(folder.GetObjectPath()).GetTenantPath();          
            // Parentheses in the name become square brackets, e.g. "report (1).pdf" becomes
            // "report [1].pdf".
            var newName = name.Replace('(', '[').Replace(')', ']');
            // The escaped segment has the form parentId:/name: so the session addresses a new
            // child by name under the folder.
            var path = GraphPath.Build(tenant, "drives", folder.parentReference.driveId, "items", UriHelper.EscapeValue(folder.GetId() +":/" + newName + ":"), "microsoft.graph.createUploadSession");
            var item = new DriveItemUploadableProperties
            {
                conflictBehavior = "rename"
            };
            // conflictBehavior "rename" keeps an existing file with the same name, and deferCommit
            // false lets the last chunk finish the upload without a separate commit call.
            var data = new Dictionary<string, object>
            {
                {"item", item},
                {"deferCommit", false}
            };

            var result = await requestService.ExecuteActionAsync(path, data) as ISchema;

            // Yields null if the action result is not a schema object, and that null URL is then
            // used for the chunk PUTs.
            return result?.ToDerivedType<UploadSession>().uploadUrl;
        }

        private async Task<(bool IsCompleted, string FileId)> UploadChunkAsync(string url, byte[] chunk, int length, long skip, long totalLength)
        {
            try
            {
                var data = await url
                    .WithHeader(HeaderNames.ContentLength, length)
                    .WithHeader(HeaderNames.ContentRange, $"bytes {skip}-{skip + length - 1}/{totalLength}")
                    .WithHeader(HeaderNames.ContentType, "application/octet-stream")
                    .PutAsync(new ByteArrayContent(chunk, 0, length))
                    .ReceiveJson<ISchema>();

                // A response without nextExpectedRanges means the last chunk completed the file,
                // and its id is the new item's id.
                return (data.Get("nextExpectedRanges") == null, data.GetId());
            }
            catch (FlurlHttpException e)
            {
                // Graph error details are parsed from the failed response; when they carry a
                // message, it is rethrown as a StatusCodeException using the HTTP status, or
                // BadRequest if none is known.
                var failure = await e.GetErrorDetailsAsync<GraphFailureResponse>();

                if (failure != null)
                {
                    if (failure.error?.message != null)
                    {
                        logger.Warn($"Failed to upload file: " + failure?.error?.message);
                        throw new StatusCodeException(e.GetStatusCode() ?? HttpStatusCode.BadRequest, failure?.error?.message);
                    }
                }

                logger.Warn($"Failed to upload file", e);

                // Without a readable error message, the original Flurl exception propagates
                // unchanged.
                throw;
            }
        }
    }
}
