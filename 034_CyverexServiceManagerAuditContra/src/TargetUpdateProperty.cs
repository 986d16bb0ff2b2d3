/*
 * Records a changed property by name with raw old and new values, printed as Name: old > new.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public class TargetUpdateProperty
    {
        public string Name { get; set; }
        public object OldValue { get; set; }
        public object NewValue { get; set; }

        public override string ToString()
        {
            return $"{Name}: {OldValue} > {NewValue}";
        }
    }
}
