/*
 * Supplies the risk-assessment settings to a CategoryFilteredProviderBase subclass by overriding
 * its root path, path map, category pairs, root entity and root entity type. All five values are
 * built once in the constructor and then returned unchanged by the overrides.
 */
using log4net;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.RiskAssessment;
using Microsoft.OData.Edm;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Scripting.Providers
{
  internal sealed class FilterRiskAssessmentProvider : CategoryFilteredProviderBase
    {
        private readonly IEdmEntityType m_rootEntityType;
        private readonly Dictionary<string, string> m_pathMap;
        private readonly Dictionary<string, string> m_categories;
        private readonly riskAssessmentRoot m_rootEntity;

        public FilterRiskAssessmentProvider(ILog logger, IRequestService requestService, ISchema schema)
            : base(logger, requestService)
        {
      // Keys are the two risk-assessment graph paths; each value is the alert path paired with
      // that key.
      m_pathMap = new Dictionary<string, string>
            {
                { GraphPath.RiskAssessmentRules, GraphPath.AlertRules },
                { GraphPath.RiskAssessmentAlerts, GraphPath.Alerts }
            };

      // The only category pair: the "AlertType" key paired with "RiskAssessment".
      m_categories = new Dictionary<string, string>
            {
                { "AlertType", "RiskAssessment" }
            };

      m_rootEntity = new riskAssessmentRoot
            {
                id = WellKnownId.RiskAssessmentRoot.ToString(),
                objectName = "riskAssessment",
                builtIn = true,
                objectType = "cyverex.graph.riskAssessmentRoot"
            };

      // The type is looked up by the objectType string set just above, so m_rootEntity must be
      // built before this call.
      m_rootEntityType = schema.GetEntityType(m_rootEntity.objectType);
        }

      protected override string RootPath => "riskAssessment";

      protected override IDictionary<string, string> PathMap => m_pathMap;

      protected override IDictionary<string,string> Categories  => m_categories;

      protected override Schema.Contracts.Models.GraphObject RootEntity => m_rootEntity;

      protected override IEdmEntityType RootEntityType => m_rootEntityType;
    }
}
