using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public enum changeType
    {
        /// <summary>
        /// Zero value, used when no change kind is set.
        /// </summary>
        none,
        /// <summary>
        /// Added Object
        /// </summary>
        add,
        /// <summary>
        /// Deleted
        /// </summary>
        remove,
        /// <summary>
        /// Updated
        /// </summary>
        update
    }
}
