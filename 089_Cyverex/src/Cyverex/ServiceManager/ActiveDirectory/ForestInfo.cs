/*
 * Describes a forest by its name, its partitions, its tree names and a flag for the recycle bin.
 */
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class ForestInfo
    {
        public string Name { get; set; }

        public IEnumerable<Partition> Partitions { get; set; }

        public string[] Trees { get; set; }

        public bool RecycleBinEnabled { get; set; }
    }
}
