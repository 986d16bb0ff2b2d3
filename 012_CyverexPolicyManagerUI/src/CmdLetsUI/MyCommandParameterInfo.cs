using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Cyverex.PolicyManager.Common;

namespace Cyverex.PolicyManagerUI.CmdLetsUI
{
    /// <summary>
    /// A command parameter as the parameter form needs it: what the service reports of the cmdlet's parameter
    /// (name, type, mandatory flag, valid set), or a form field's definition when there is no cmdlet behind it,
    /// with the values the form offers.
    /// </summary>
    public class MyCommandParameterInfo
    {
        public MyCommandParameterInfo()
        {
        }

        public MyCommandParameterInfo(ComParamInfo info)
        {
            if (info != null)
            {
                Name = info.Name;
                ParameterTypeStr = info.ParameterTypeStr;
                IsMandatory = info.IsMandatory;
                ValidSet = info.ValidSet;
                ParameterType = ResolveType(info.ParameterTypeStr);
            }
            Attributes = new ReadOnlyCollection<Attribute>(new List<Attribute>());
        }

        /// <summary>
        /// The type a type name stands for; names of credential and switch types map to PowerShell's own, a name
        /// that cannot be resolved to string.
        /// </summary>
        private static Type ResolveType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return typeof(string);
            if (typeName.Contains("SwitchParameter"))
                return typeof(SwitchParameter);
            if (typeName.Contains("PSCredential"))
                return typeof(PSCredential);
            return Type.GetType(typeName) ?? typeof(string);
        }

        public string Name { get; set; }

        public Type ParameterType { get; set; }

        public string ParameterTypeStr { get; set; }

        public bool IsMandatory { get; set; }

        public ReadOnlyCollection<Attribute> Attributes { get; set; }

        public ValidSetAttr ValidSet { get; set; }

        public List<string> PossibleValues { get; set; }

        public List<AdvPv> ExtendedPossibleValues { get; set; }

        public bool SelectAnyPV { get; set; }
    }
}
