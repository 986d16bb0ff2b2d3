/*
 * Seven feature code strings, each equal to its field name; being static readonly rather than
 * const, they are read at run time.
 */
namespace Cyverex.ServiceManager.Licensing.License
{
    internal static class ProductFeature
    {
        public static readonly string CM = "CM";
        public static readonly string TD = "TD";
        public static readonly string FR = "FR";
        public static readonly string OM = "OM";
        public static readonly string COM = "COM";
        public static readonly string CFG = "CFG";
        public static readonly string SET = "SET";
    }
}
