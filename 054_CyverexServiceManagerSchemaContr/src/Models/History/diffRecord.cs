/*
 * Describes one entry of a history diff: its container id, a last state identifier, a change type,
 * an object type name and the names of modified properties. The class carries a DynamicType label
 * and DisableCreation, every property is tagged System, and all but containerId also belong to the
 * DefaultSet.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.History
{
    [DynamicType("Modified Properties")]
    [DisableCreation(Value = true)]
    public class diffRecord : entity
    {
        /// <summary>
        /// containerId holds a string id rather than a diffContainer reference.
        /// </summary>
        [System]
        public string containerId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
        [System, DefaultSet, DisplayName("Last State Identifier")]
        public string lastStateId
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
        [System, DefaultSet]
        public objectChangeType changeType
        {
            get => GetMember<objectChangeType>();
            set => SetMember(value);
        }
        /// <summary>
        /// The property nestedType is shown under the label Object Type, so its name and
        /// DisplayName differ.
        /// </summary>
        [System, DefaultSet, DisplayName("Object Type")]
        public string nestedType
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
        [System, DefaultSet]
        public string[] modifiedProperties
        {
            get => GetMember<string[]>();
            set => SetMember(value);
        }
    }
}
