// The compiler attribute that .NET 9 and later ship (System.Runtime.CompilerServices.OverloadResolutionPriorityAttribute),
// declared here for the .NET Framework 4.8 build, which does not have it. The C# compiler reads it by name, in this
// assembly and in the assemblies that call it, to prefer one overload when several apply (019's RCommand).
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class OverloadResolutionPriorityAttribute : Attribute
    {
        public OverloadResolutionPriorityAttribute(int priority)
        {
            Priority = priority;
        }

        public int Priority { get; }
    }
}
