/*
 * Registers the logging settings entities with the model builder, together with the actions that
 * can be invoked on them and the parameters of those actions. It also registers three complex
 * settings types. loggingSettings carries the parameterized actions. eventLogSettings and
 * messageLogSettings get only parameterless enable and disable actions. OnPostBuild adds nothing
 * once the model is built.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Logging
{
    public sealed class LoggingSchemaBuilder : ISchemaBuilder
    {
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            // Logging Settings

            var logging = modelBuilder.AddEntity<loggingSettings>();

            var loggingEnableLogging = logging.Action("enableLogging");
            // Defaults are passed as strings produced by ToString. The level defaults to
            // "information" and booleans to "True" or "False".
            loggingEnableLogging.Parameter<logLevel>("level").Optional().HasDefaultValue(logLevel.information.ToString());
            loggingEnableLogging.Parameter<bool>("clearPreviousLogs").Optional().HasDefaultValue(true.ToString());

            var loggingDisableLogging = logging.Action("disableLogging");
            loggingDisableLogging.Parameter<bool>("sendToDaltator").Optional().HasDefaultValue(false.ToString());
            loggingDisableLogging.Parameter<string>("supportTicketId").Optional();
            loggingDisableLogging.Parameter<string>("comments").Optional();

            var loggingCollectLogs = logging.Action("collectLogs");
            loggingCollectLogs.Parameter<string>("path").Optional();
            loggingCollectLogs.Parameter<bool>("clear").Optional().HasDefaultValue(true.ToString());

            logging.Action("clearLogs");

            var loggingSendLogs = logging.Action("sendLogs");
            // address has no Optional call, which makes it the only required parameter of
            // sendLogs.
            loggingSendLogs.Parameter<string>("address");
            loggingSendLogs.Parameter<string>("supportTicketId").Optional();
            loggingSendLogs.Parameter<string>("comments").Optional();

            var eventLogging = modelBuilder.AddEntity<eventLogSettings>();

            eventLogging.Action("enableLogging");
            eventLogging.Action("disableLogging");

            var messageLogging = modelBuilder.AddEntity<messageLogSettings>();

            messageLogging.Action("enableLogging");
            messageLogging.Action("disableLogging");
            
            modelBuilder.AddComplexType<serviceEventLogSettings>();
            modelBuilder.AddComplexType<changeEventLogSettings>();
            modelBuilder.AddComplexType<alertEventLogSettings>();
        }

        /// <summary>
        /// Does nothing, so these types add no annotations after the model is built.
        /// </summary>
        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
