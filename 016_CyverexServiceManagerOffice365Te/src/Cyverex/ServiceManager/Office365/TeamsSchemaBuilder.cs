/*
 * Adds Teams data to the service schema in two stages. RegisterTypes adds the teamsStatus enum to
 * the model builder. OnPostBuild then edits the finished EDM model: it looks that enum up by name,
 * so it relies on the registration having happened first. It gives the Graph group type a nullable
 * teamsStatus property and marks that property computed with a Core annotation. It also gives
 * channel a single-valued "team" navigation.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Models.Teams;
using log4net;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Office365
{
    internal sealed class TeamsSchemaBuilder : ISchemaBuilder
    {
        private readonly ILog logger;

        public TeamsSchemaBuilder(ILog logger)
        {
            this.logger = logger;
        }

        public void RegisterTypes(IModelBuilder modelBuilder)
        {
            modelBuilder.AddEnumType<teamsStatus>(null);
        }

        public void OnPostBuild(EdmModel model, IAnnotationCollector annotationCollector)
        {
            // Extend Group with teamsStatus property
            var groupEt = model.FindType("microsoft.graph.group") as EdmEntityType;
            var teamsStatusEt = model.FindType(TypeNames.GetCyverexFullName(nameof(teamsStatus))) as IEdmEnumType;
            // The true flag makes the property nullable, so a group may carry no status value.
            var teamsStatusProp = groupEt.AddStructuralProperty(nameof(teamsStatus), new EdmEnumTypeReference(teamsStatusEt, true));

            // Make teamsStatus property computed
            var computedEt = annotationCollector.GetTerm(ShortTerms.Computed);
            var computedVa = new EdmVocabularyAnnotation(teamsStatusProp, computedEt, new EdmBooleanConstant(true));
            // The annotation goes into the collector, not straight onto the model, under the
            // "Core" vocabulary at Core priority.
            annotationCollector.AddAnnotation(computedVa, "Core", SchemaPriority.Core);

            // Extend Channel with team entity in addition to microsoft.graph.teams relation
            var channelEt = model.FindType("microsoft.graph.channel") as EdmEntityType;
            var teamEt = model.FindType("microsoft.graph.team") as EdmEntityType;
            // ZeroOrOne lets a channel have no team, and ContainsTarget false means team entities
            // are only referenced, not owned by the channel.
            var targetNp = new EdmNavigationPropertyInfo
            {
                Name = "team",
                ContainsTarget = false,
                TargetMultiplicity = EdmMultiplicity.ZeroOrOne,
                Target = teamEt,
            };
            // Unidirectional means team gets no inverse property pointing back to its channels.
            channelEt.AddUnidirectionalNavigation(targetNp);
        }
    }
}
