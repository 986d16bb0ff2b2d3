/*
 * Holds one changed property as a name plus old and new string values, printed as Name: old > new.
 */
namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    public class UnifiedModifiedProperty
    {
        public string Name { get; set; }
        public string OldValue { get; set; } 
        public string NewValue { get; set; }
        public override string ToString()
        {
            return $"{Name}: {OldValue} > {NewValue}";
        }
    }
}
