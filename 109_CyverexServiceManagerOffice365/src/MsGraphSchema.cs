/*
 * Builds the Microsoft Graph OData model once, on first request. It reads the CSDL metadata from a
 * local msgmetadata.xml file, or, when that read returns null, downloads it from the configured
 * endpoint's $metadata. The constructor only records the endpoint and file service, and GetModel
 * triggers the build.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts;
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Microsoft.Extensions.Options;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using System;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;

namespace Cyverex.ServiceManager.Office365
{
    /// <summary>
    /// Microsoft Graph schema.
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Office365.Contracts.IMsGraphSchema" />
    public sealed class MsGraphSchema : IMsGraphSchema
    {
        private const string MsGraph = nameof(MsGraph);

        private Lazy<IEdmModel>? model;
        private GraphEndpoint? endpoint;
        private IFileSystemService fileSystemService;

        /// <summary>
        /// Initializes a new instance of the <see cref="MsGraphSchema"/> class.
        /// </summary>
        /// <param name="options">The options.</param>
        /// <param name="fileSystemService">The file system service.</param>
        public MsGraphSchema(IOptions<GraphSettings> options, IFileSystemService fileSystemService)
        {
            // If options, the endpoint map or the MsGraph key is missing, endpoint stays null and
            // Build falls back to the default beta URL.
            options.Value?.Endpoints?.TryGetValue(MsGraph, out endpoint);
            this.fileSystemService = fileSystemService;

            // PublicationOnly lets concurrent first callers each run Build but keeps one result;
            // exceptions are not cached, so a failed build is retried on the next call.
            model = new Lazy<IEdmModel>(Build, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Gets the model.
        /// </summary>
        /// <returns>The model.</returns>
        public IEdmModel GetModel()
        {
            return model!.Value;
        }

        private IEdmModel Build()
        {
            var content = fileSystemService.TryReadText("msgmetadata.xml");

            if (content is null)
            {
                var url = endpoint?.ApiUrl ?? "https://graph.microsoft.com/beta";

                content = AsyncHelper.Run(async () =>
                {
                    // Appends /$metadata, the OData path that returns the service's CSDL document.
                    return await new HttpClient().GetStringAsync($"{url}/$metadata");
                });
            }

            // Malformed XML or CSDL throws here, which surfaces to the GetModel caller.
            return CsdlReader.Parse(XElement.Parse(content).CreateReader());
        }
    }
}
