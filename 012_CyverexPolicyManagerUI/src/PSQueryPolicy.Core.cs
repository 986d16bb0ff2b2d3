using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.CmdLetsUI;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// A rule type as the rule editor's type list names it.
    /// </summary>
    public class RuleTypeItems
    {
        public RuleTypeItems(string name, RuleTypeHandleEnum type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public RuleTypeHandleEnum Type { get; private set; }
    }

    /// <summary>
    /// The rule editor's state: the rules node it stands under, the form the rule is edited with (found among the
    /// extensions' form definitions by the rule's FormId) and the form's query, action and output parameters.
    /// </summary>
    public partial class PSQueryPolicy
    {
        private bool _ruleInFreeWareMode;

        public BusinessRules RulesObject { get; set; }

        public List<RuleTypeItems> RuleTypeItems { get; private set; }

        public ParameterSetExtViewModel QueryVariables { get; set; }

        public ParameterSetExtViewModel ActionVariables { get; set; }

        public ParameterSetExtViewModel OutputVariables { get; set; }

        public Guid RuleId
        {
            get { return BaseRule.RuleId; }
        }

        public bool Enabled
        {
            get { return BaseRule.Enabled; }
        }

        /// <summary>The service runs as the free edition and this rule is not one the free edition runs.</summary>
        public bool RuleInFreeWareMode
        {
            get { return _ruleInFreeWareMode; }
        }

        /// <summary>The id of the web form the rule is edited with.</summary>
        public string FormIdBind
        {
            get { return ((PSQueryPolicyRule)_rule).FormId; }
            set
            {
                ((PSQueryPolicyRule)_rule).FormId = value;
                Fill();
                Notify("");
            }
        }

        /// <summary>
        /// Reads the rule's form from the extensions' form definitions and builds its parameters again.
        /// </summary>
        public void Fill()
        {
            var rule = (PSQueryPolicyRule)_rule;
            FormDefinition form = null;
            if (!string.IsNullOrWhiteSpace(rule.FormId))
            {
                form = RootNode.GetModulesInformation(ParentVM?.CommunicationManager)
                    .Where(m => m.FormDefinitions != null)
                    .SelectMany(m => m.FormDefinitions)
                    .FirstOrDefault(f => string.Equals(f.FormId, rule.FormId, StringComparison.OrdinalIgnoreCase));
            }
            _formWasFinded = form != null;
            _listQueryDef = form?.QueryVariables ?? new List<PoShSetting>();
            _listActionDef = form?.ActionVariables ?? new List<PoShSetting>();
            _listOutputDef = form?.OutputVariables ?? new List<PoShSetting>();
            _ruleInFreeWareMode = !rule.EnabledInFreeWareMode && ParentVM != null && ParentVM.FreeWareModeGoes();
            ItemName = BaseRule.Name;
            FillForms();
        }

        /// <summary>Selects the rule that the selected "run rule" entry of the rules-to-run list names.</summary>
        private void GoToRule()
        {
            CmdLetCommand command = _relatedRulesToRunActionsList?.SelectedItem;
            var match = command?.Parameters?.Find(f => string.Compare(f.ParamName, "CyverexRunRuleId", StringComparison.OrdinalIgnoreCase) == 0);
            if (match == null || string.IsNullOrWhiteSpace(match.Value))
            {
                return;
            }
            using (XmlReader reader = XmlReader.Create(new StringReader(match.Value)))
            {
                if (reader.ReadToFollowing("RunRuleSection") && reader.MoveToAttribute("Id"))
                {
                    RootNode.GetRootNode().GotoRuleById(reader.ReadContentAsString());
                }
            }
        }

        protected override bool UpdateOnService()
        {
            return CommunicationManager.UpdateRule(BaseRule);
        }

        protected override bool RunOnService(RuleExecutionContext context)
        {
            return CommunicationManager.RunRule(BaseRule.RuleId, context);
        }
    }
}
