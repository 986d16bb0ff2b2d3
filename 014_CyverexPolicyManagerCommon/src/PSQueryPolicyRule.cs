using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    /// <summary>
    /// Query rule stored both as a data contract and as XML; the XmlArray attributes below only
    /// shape the XML form, data contract names stay the property names.
    /// </summary>
    [Serializable, DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class PSQueryPolicyRule : RetentionPolicyRule, IRuleWithVars
    {
        [DataMember]
        public List<CmdLetCommand> QueryCommands { get; set; }

        [DataMember]
        public List<CmdLetCommand> ActionCommands { get; set; }

        [DataMember]
        public List<CmdLetCommand> PreCommands { get; set; }

        [DataMember]
        public List<CmdLetCommand> PostCommands { get; set; }

        [DataMember]
        public List<CmdLetCommand> RelatedRulesToRun { get; set; }

        [DataMember]
        public string FormId { get; set; }

        /// <summary>
        /// For a business rule of an extension: the predefined admin units it belongs to, and the comma-separated
        /// ids of the wizard forms those units get from it.
        /// </summary>
        [DataMember]
        public List<Guid> RulePolicyAdminUnits { get; set; }

        [DataMember]
        public string RulePolicyAdminUnitsWizardIds { get; set; }

        /// <summary>
        /// In XML each override is written as a "Setting" element inside "FormOverrides"; renaming
        /// either breaks reading previously saved rules.
        /// </summary>
        [XmlArray("FormOverrides"), XmlArrayItem("Setting")]
        [DataMember]
        public List<PoShSettingOverride> FormOverrides { get; set; }

        [DataMember]
        public List<ExtSetVal> QueryVarVals { get; set; }

        [DataMember]
        public List<ExtSetVal> ActionVarVals { get; set; }

        [DataMember]
        public List<ExtSetVal> OutputVarVals { get; set; }

        [DataMember]
        public string PreviewColumns { get; set; }

        /// <summary>
        /// Saved as "RuleId" items under "ReusableActions", so the list holds rule identifiers, not
        /// action definitions.
        /// </summary>
        [XmlArray("ReusableActions"), XmlArrayItem("RuleId")]
        [DataMember]
        public List<Guid> ReusableActions { get; set; }

        [DataMember]
        public string IdField { get; set; }

        [DataMember]
        public string CommandEnabledExpression { get; set; }

        [DataMember]
        public string CommandVisibleExpression { get; set; }

        [DataMember]
        public string HelpURL { get; set; }

        #region Form Definition
        [DataMember]
        public WebFormDefinition WebFormDefinition { get; set; }
        #endregion

        #region replicate
        [DataMember]
        public ReplicationParameters ReplicationParameters { get; set; }
        #endregion

        /// <summary>
        /// The template revision the rule was made from; a rule is upgraded when its template's revision differs.
        /// </summary>
        [DataMember]
        public string Revision { get; set; }

        /// <summary>
        /// A form that replaces WebFormDefinition.Form when the form's fields are listed.
        /// </summary>
        [DataMember]
        public string UIFormOverride { get; set; }
    }
}
