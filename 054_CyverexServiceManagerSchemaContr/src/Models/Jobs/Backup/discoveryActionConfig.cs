/*
 * Discovery action configuration whose only setting is a parallelism degree bounded by a
 * DataAnnotations range.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Localization.Filters;
using Microsoft.OData.Edm;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    [DisplayName("Discovery")]
    public class discoveryActionConfig : actionConfig
    {
        public discoveryActionConfig() { objectType = "cyverex.graph.discoveryActionConfig"; }

        /// <summary>Gets or sets the parallelismDegree.</summary>
        [Range(1, 32)]
        public int parallelismDegree { 
            // The accessors do not enforce Range(1, 32); a value such as 0 or 33 is stored as
            // given and rejected only when DataAnnotations validation runs.
            get { return GetMember<int>(); }
            set { SetMember(value); }
        }
    }
}
