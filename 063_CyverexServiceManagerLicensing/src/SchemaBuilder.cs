/*
 * Registers the subscriptions entity set and the operations bound to its collection with the model
 * builder. Most are actions, some with required or optional string parameters and two returning a
 * webLink. One function, getCounters, returns the licenseCounter entity registered here.
 * OnPostBuild leaves the built model unchanged.
 */
namespace Cyverex.ServiceManager.Licensing
{
    using Cyverex.ServiceManager.Schema.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;

    public sealed class SchemaBuilder : ISchemaBuilder
    {
        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            var subscriptions = modelBuilder.AddEntitySet<subscription>("subscriptions");

            // Required marks a parameter as mandatory; company on startTrial and startFreeware has
            // no Required call, so it is left optional.
            subscriptions.Collection.Action("import")
                .Parameter<string>("licenseData").Required();

            var startTrial = subscriptions.Collection.Action("startTrial");
            startTrial.Parameter<string>("email").Required();
            startTrial.Parameter<string>("company");

            // promoteTrial and updateLead take no parameters and declare no return type.
            subscriptions.Collection.Action("promoteTrial");

            var startFreeware = subscriptions.Collection.Action("startFreeware");
            startFreeware.Parameter<string>("email").Required();
            startFreeware.Parameter<string>("company");

            subscriptions.Collection.Action("checkEmail")
                .Parameter<string>("email").Required();

            subscriptions.Collection.Action("activate")
                .Parameter<string>("code").Required();

            subscriptions.Collection.Action("getRenewLink")
                .Returns<webLink>();
            subscriptions.Collection.Action("getActivationLink")
                .Returns<webLink>();

            subscriptions.Collection.Action("updateLead");

            // licenseCounter is registered as an entity so that getCounters can name it as its
            // return type.
            modelBuilder.AddEntity<licenseCounter>();

            subscriptions.Collection.Function("getCounters")
                .Returns<licenseCounter>();
        }

        /// <summary>
        /// Empty: no annotations or model changes are made after the build.
        /// </summary>
        public void OnPostBuild(Microsoft.OData.Edm.EdmModel model, IAnnotationCollector annotationCollector)
        {
        }
    }
}
