using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Storage;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using log4net.Core;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage {

    public class FileStorage : IFileStorage {

        private readonly ILog logger;
        private string defaultStoragePath;
        private readonly IRequestService requestService;
        private readonly IFileSystemService directoryService;
        private readonly IConnectionService connectionService;
        private readonly Dictionary<string, IFileStorageLocation> locations;
        private readonly FileExtensionContentTypeProvider contentTypeProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        public FileStorage(
                ILog logger,
                IFileSystemService directoryService,
                IRequestService requestService,
                IFactory<IFileStorageLocation> locations,
                IConnectionService connectionService
            ) {
            this.logger = logger;
            this.locations = locations.GetInstances().ToDictionary(l => l.GetEntityType(), l => l);
            this.requestService = requestService;
            this.directoryService = directoryService;
            this.connectionService = connectionService;
            contentTypeProvider = new FileExtensionContentTypeProvider();
            contentTypeProvider.Mappings.TryAdd(".csv", "text/csv");
        }

        /// <summary>
        /// Open a stream
        /// </summary>
        public async Task<MediaStream> OpenStreamAsync(
                fileMediaObject mediaObject, 
                string objectType, 
                bool readOnly,
                Action<MediaInfo> onClose
            ) {
            string fullPath = await GetMediaPathAsync(mediaObject, objectType);
            Action onCloseStream = null;
            if (onClose != null)
                onCloseStream = () => onClose(AllocateMediaInfo(fullPath, objectType));
            FileStream fileStream = new FileStream(
                fullPath,
                FileMode.Open,
                readOnly ? FileAccess.Read : FileAccess.ReadWrite,
                FileShare.Read,
                logger,
                onCloseStream
            );
            return new MediaStream {
                Content = fileStream,
                Info = AllocateMediaInfo(fullPath, objectType)
            };
        }

        /// <summary>
        /// Asynchronous
        /// </summary>
        public async Task<MediaInfo> AllocateStreamAsync(fileMediaObject mediaObject, string objectType) {
            string path = await GetMediaPathAsync(mediaObject, objectType);
            string availPath = await CreateFileAsync(path);
            return AllocateMediaInfo(availPath, objectType);
        }

        /// <summary>
        /// Asynchronous
        /// </summary>
        public async Task DeleteStreamAsync(fileMediaObject mediaObject, string objectType) {
            string path = await GetMediaPathAsync(mediaObject, objectType);
            File.Delete(path);
        }

        /// <summary>
        /// Validate the path exists and can write a file to it
        /// </summary>
        public Task ValidateAsync(string storagePath) {
            if (!Directory.Exists(storagePath))
                Directory.CreateDirectory(storagePath);
            using (System.IO.FileStream fs = File.Create(Path.Combine(storagePath, Guid.NewGuid().ToString()), 1024, FileOptions.DeleteOnClose))
                logger.Info($"File storage {storagePath} is accessible");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reload the service settings next time it's required
        /// </summary>
        public Task ReloadAsync() {
            defaultStoragePath = null;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Return a media info for a file
        /// </summary>
        /// <param name="stream">If the stream is provided, will calculate content length from stream</param>
        private MediaInfo AllocateMediaInfo(string path, string objectType, Stream stream = null) {
            // Get the name of the file
            string fileName = Path.GetFileName(path);
            // Get the content type
            if(!contentTypeProvider.TryGetContentType(fileName, out string contentType))
                contentType = "application/octet-stream";
            // Define the length
            long contentLength = stream != null ? stream.Length : new FileInfo(path).Length;
            // Return the object
            return new MediaInfo {
                ContentType = contentType,
                Name = fileName,
                Size = contentLength,
                Location = path,
                ObjectType = objectType
            };
        }

        /// <summary>
        /// Get the path to the location of the file
        /// </summary>
        private async Task<string> GetMediaPathAsync(fileMediaObject mediaObject, string objectType) {
            if (Path.IsPathFullyQualified(mediaObject.path))
                return mediaObject.path;
            string typePath = await GetTypePathAsync(mediaObject, objectType);
            return Path.Combine(typePath, mediaObject.path);
        }

        /// <summary>
        /// Get the path for the object type only. Type location can be relative. In that case the path
        /// is relative to the default storage location
        /// </summary>
        private async Task<string> GetTypePathAsync(fileMediaObject mediaObject, string objectType) {
            // Get the type location if the file storage is not based on single storage
            string typeLocation = null;
            if(locations.TryGetValue(objectType, out IFileStorageLocation location))
                typeLocation = await location.GetPathAsync(mediaObject);
            // Get the final location
            string typePath = null;
            if(!string.IsNullOrEmpty(typeLocation) && Path.IsPathFullyQualified(typeLocation)) {
                // Use the fully qualified path to this entity type
                typePath = typeLocation;
            } else {
                // Use the default path or retrieve 
                typePath = defaultStoragePath;

                // If the default path is not set
                if (string.IsNullOrEmpty(typePath)) {

                    // Retrieve storage settings
                    storageSettings settings = (await requestService.GetAsync(
                        new[] { GraphPath.ServiceSettings, "094781F7-355B-4B95-8452-716CB95380B0" }
                    ))
                    .ToDerivedType<storageSettings>();

                    // Set default path
                    if (string.IsNullOrEmpty(settings.fileStoragePath)) {
                        // If using localdb, default it to the subfolder Files of the localdb database location
                        // otherwise default it to 'Files' inside then application folder
                        if (connectionService.IsLocalDB())
                            typePath = Path.Combine(
                                Path.GetDirectoryName(settings.databasePath),
                                "Files"
                            );
                        else
                            typePath = directoryService.GetFullPath("Files");
                    } else
                        typePath = settings.fileStoragePath;

                    // Set cache for next request
                    defaultStoragePath = typePath;

                    // Create the folder if it doesn't
                    directoryService.CreateFolder(defaultStoragePath, true);

                }

                // If the entity is configured to use a type path, add it to the existing path
                if (!string.IsNullOrEmpty(typeLocation)) {
                    typePath = Path.Combine(typePath, typeLocation);
                    directoryService.CreateFolder(typePath, true);
                }
                
            }
            return typePath;
        }

        /// <summary>
        /// Create an unique file
        /// </summary>
        private async Task<string> CreateFileAsync(string path) {
            string availPath = directoryService.CreateUniqueFilePath(path);
            await File.Create(availPath).DisposeAsync();
            return availPath;
        }

    }

}
