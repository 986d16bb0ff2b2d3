using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Cyverex.PolicyManager.Common.AttrPolicyHelper;

namespace Cyverex.PolicyManager.Common
{
    [Serializable, DataContract]
    public class InitSessionInfo
    {
        [DataMember]
        public List<string> ListOfExtension { get; set; }

        [DataMember]
        public SessionFlagsEnum SessionFlags { get; set; }

    }


    [Serializable, DataContract]
    public class SessionSimpleAnwser
    {
        [DataMember]
        public bool Result { get; set; }

        [DataMember]
        public string Details { get; set; }
    }


    [Serializable, DataContract]
    public class SessionAnwser
    {
        [DataMember]
        public PreviewDataResults PreviewDataResults { get; set; }

        [DataMember]
        public WebCommandResults WebCommandResults { get; set; }

        [DataMember]
        public SessionReturnFlagsEnum Flags { get; set; }

        [DataMember]
        public string ExceptionError { get; set; }
    }


    [Serializable, DataContract]
    public class RolesAccessList
    {
        [DataMember]
        public RoleTypeEnum RoleType { get; set; }

        /// <summary>
        /// Guids of Extensions available for given role
        /// </summary>
        [DataMember]
        public HashSet<string> AllowedExtensions { get; set; }

        /// <summary>
        /// Guids of Rules available for given role
        /// </summary>
        [DataMember]
        public HashSet<Guid> AllowedRules { get; set; }

        /// <summary>
        /// Guids of Rules for which we enabled restrictions. List of additional available sid on per-rule basis also included 
        /// </summary>
        [DataMember]
        public Dictionary<Guid, RulesRestrcitions> AllowedRulesRestrcitions { get; set; }

        /// <summary>
        /// Cached records from embedded xmlString to simply any access response
        /// </summary>
        [DataMember]
        public List<ScopeActionInfo> ScopeRecordsInfo { get; set; }

        /// <summary>
        /// Attribute policy for checks on access. Applied to given user from his correlation context
        /// </summary>
        [DataMember]
        public string AttributePolicyForAccessCheck { get; set; }
    }
}
