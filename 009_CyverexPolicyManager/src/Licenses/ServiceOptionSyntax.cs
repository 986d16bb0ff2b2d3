namespace Cyverex.PolicyManager.Licenses
{
    /// <summary>
    /// How a licence service option's value is written (the package definition's "syntax" attribute: "string", "long"
    /// or "bool"); None where the package defines none.
    /// </summary>
    public enum ServiceOptionSyntax
    {
        None,
        @string,
        @long,
        @bool
    }
}
