/*
 * Intercepts the exportAnnotation and mergeAnnotation actions on schema annotation entities and
 * writes the targeted annotation to a template file under SchemaTemplates through the file system
 * and template services. Before the action executes, it loads the annotation addressed by the
 * request path, saves it, and then marks itself as the request's handler. Requests on other entity
 * types, and other actions on annotation types, pass through untouched.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Schema
{
    /// <summary>
    /// This policy executes operation on the import file, using the file system service.
    /// </summary>
    internal sealed class SchemaTemplatePolicy : Policy.Contracts.Policy
    {
        private readonly ISchema schema;
        /// <summary>
        /// Annotation entity types resolved once in the constructor. IsSchemaAnnotationRequest
        /// compares the request's type against these five.
        /// </summary>
        private readonly Microsoft.OData.Edm.IEdmEntityType propertyAnnotationType;
        private readonly Microsoft.OData.Edm.IEdmEntityType navigationPropertyAnnotationType;
        private readonly Microsoft.OData.Edm.IEdmEntityType operationAnnotationType;
        private readonly Microsoft.OData.Edm.IEdmEntityType typeAnnotationType;
        private readonly Microsoft.OData.Edm.IEdmEntityType baseAnnotationType;
        private readonly IRequestService requestService;
        private readonly ISchemaTemplateService schemaTemplateService;
        private readonly IFileSystemService fileSystemService;

        public SchemaTemplatePolicy(ILog logger, ISchema schema,
            ISchemaTemplateService schemaTemplateService, IFileSystemService fileSystemService,
            IRequestService requestService)
            : base(logger, PolicyType.Precondition, BuiltinPolicyId.SchemaTemplate)
        {
            this.schema = schema;
            this.requestService = requestService;
            this.schemaTemplateService = schemaTemplateService;
            this.fileSystemService = fileSystemService;

            // Create the annotation entity types.
            propertyAnnotationType = schema.GetEntityType("cyverex.graph.propertyAnnotation");
            navigationPropertyAnnotationType = schema.GetEntityType("cyverex.graph.navigationPropertyAnnotation");
            operationAnnotationType = schema.GetEntityType("cyverex.graph.operationAnnotation");
            typeAnnotationType = schema.GetEntityType("cyverex.graph.typeAnnotation");
            baseAnnotationType = schema.GetEntityType("cyverex.graph.schemaAnnotation");
        }

        #region Overrides

        public override async Task PreExecuteAsync(ActionRequest request)
        {
            if (IsSchemaAnnotationRequest(request))
            {
                // Export
                if (request.Action == "exportAnnotation")
                {
                    // The target file name is required. A missing or empty value, or one failing
                    // IsRelativeTemplateFileName, is rejected as a bad request before any lookup
                    // or write happens.
                    string fileName = request.GetParameter("file", (string)null);
                    if (string.IsNullOrEmpty(fileName) || !IsRelativeTemplateFileName(fileName)) throw new BadRequestException();
                    // Dropping the last path segment yields the annotation's own path, which is
                    // fetched immediately. If nothing is found, NotFound is thrown and nothing is
                    // written.
                    var singlePath = request.Path.RemoveLastSegment();
                    var annotation = await requestService.TryGetAsync<schemaAnnotation>(singlePath.ToString(true), flow: ExecutionFlow.Immediate);
                    if (annotation == null) throw new NotFoundException();

                    // The name is resolved under SchemaTemplates, so "a/b.json" becomes the full
                    // path of SchemaTemplates/a/b.json. Export passes true as the last argument,
                    // while merge passes false.
                    var filePath = fileSystemService.GetFullPath("SchemaTemplates/" + fileName);
                    schemaTemplateService.SaveAnnotations(new[] { annotation }, filePath, true);

                    // Set handler as the last step.
                    request.SetHandlerId(Id);
                }
                // Merge
                else if (request.Action == "mergeAnnotation")
                {
                    // Merge takes no file parameter; the annotation is written to the fixed
                    // SchemaTemplates/Annotations.json.
                    var annotation = await requestService.TryGetAsync<schemaAnnotation>(request.Path.RemoveLastSegment().ToString(true), flow: ExecutionFlow.Immediate);
                    if (annotation == null) throw new NotFoundException();

                    var filePath = fileSystemService.GetFullPath("SchemaTemplates/Annotations.json");
                    schemaTemplateService.SaveAnnotations(new[] { annotation }, filePath, false);

                    // Set handler as the last step.
                    request.SetHandlerId(Id);
                }
            }
        }

        #endregion

        /// <summary>
        /// Rejects rooted names and any name containing a colon. It also rejects a name if any '/'-
        /// or '\\'-separated segment is empty after trimming trailing spaces and dots and also
        /// contains "..". For example, "sub/../x.json" fails on its ".." segment, "C:x" fails on
        /// the colon, and "a/b.json" passes. A lone "." segment passes because it has no "..".
        /// </summary>
        private static bool IsRelativeTemplateFileName(string fileName)
        {
            if (Path.IsPathRooted(fileName) || fileName.Contains(':')) return false;
            return !fileName.Split('\\', '/').Any(a => a.TrimEnd(' ', '.').Length == 0 && a.Contains(".."));
        }

        /// <summary>
        /// Reference comparison against the five annotation types cached in the constructor; any
        /// other entity type returns false.
        /// </summary>
        private bool IsSchemaAnnotationRequest(Request request)
        {
            return request.EntityType == baseAnnotationType ||
                request.EntityType == typeAnnotationType ||
                request.EntityType == operationAnnotationType ||
                request.EntityType == propertyAnnotationType ||
                request.EntityType == navigationPropertyAnnotationType;
        }
    }
}
