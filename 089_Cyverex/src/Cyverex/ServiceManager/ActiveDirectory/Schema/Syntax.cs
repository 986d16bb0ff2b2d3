using System.DirectoryServices.ActiveDirectory;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Schema
{
    /// <summary>
    /// One row of the attribute syntax table: the attributeSyntax and oMSyntax of an attributeSchema
    /// object (plus its oMObjectClass bytes for oMSyntax 127) and the ActiveDirectorySyntax they
    /// stand for. Two rows are equal when the three parts match; adSyntax takes no part.
    /// </summary>
    sealed class Syntax
    {
        public ActiveDirectorySyntax adSyntax;
        public string attributeSyntax;
        public int oMSyntax;
        public byte[] oMObjectClass;

        public override bool Equals(object obj)
        {
            return obj is Syntax other
                && attributeSyntax == other.attributeSyntax
                && oMSyntax == other.oMSyntax
                && (oMSyntax != 127 || (oMObjectClass ?? []).SequenceEqual(other.oMObjectClass ?? []));
        }

        public override int GetHashCode()
        {
            return (attributeSyntax?.GetHashCode() ?? 0) ^ oMSyntax;
        }
    }
}
