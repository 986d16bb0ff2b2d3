using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represent base for counter values
    /// </summary>
    public abstract class counterValue : GraphObject
    {
        /// <summary>
        /// The object type
        /// </summary>
        [System]
        public string objectType
        {
            // Marked as a system member; derived counter types overwrite it in their constructors
            // with their own type name.
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The name
        /// </summary>
        [System]
        public string name
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        /// <summary>
        /// The collected date time
        /// </summary>
        [System]
        public DateTime collectedDateTime
        {
            // Boxed before storing; an unset value reads back as the default DateTime.
            get { return GetMember<DateTime>(); }
            set { SetMember((object)value); }
        }
    }
}
