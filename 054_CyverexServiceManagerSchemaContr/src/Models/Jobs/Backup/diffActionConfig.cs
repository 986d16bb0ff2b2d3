/*
 * Configures a difference action: the constructor stamps the inherited objectType with a fixed
 * type string, path is Required, and filter plus a fromTime and toTime window are optional.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    [DisplayName("Difference")]
    public class diffActionConfig : actionConfig
    {
        public diffActionConfig()
        {
            objectType = "cyverex.graph.diffActionConfig";
        }

        [Required]
        public string path
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        public string filter
        {
            get => GetMember<string>();
            set => SetMember(value);
        }

        /// <summary>
        /// fromTime and toTime are nullable, so either bound of the window can be left null
        /// independently of the other.
        /// </summary>
        public DateTime? fromTime
        {
            get => GetMember<DateTime?>();
            set => SetMember(value);
        }

        public DateTime? toTime
        {
            get => GetMember<DateTime?>();
            set => SetMember(value);
        }
    }
}
