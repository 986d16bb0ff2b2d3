using System;

namespace Cyverex.PolicyManager
{
    /// <summary>An extension module file's last seen write time, and whether it changed since its rules were last loaded.</summary>
    public class ModifyTimeInfo
    {
        public bool Changed { get; set; }
        public DateTime? PreviousDate { get; set; }
    }
}
