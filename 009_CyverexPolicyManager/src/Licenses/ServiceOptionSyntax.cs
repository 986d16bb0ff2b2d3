namespace Cyverex.PolicyManager.Licenses
{
    /// <summary>How a licence service option's value is written; None where the package defines no constants for it.</summary>
    public enum ServiceOptionSyntax
    {
        None
    }
}
