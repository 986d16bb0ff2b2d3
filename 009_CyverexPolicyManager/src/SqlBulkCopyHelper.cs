/*
 * Reads how many rows an SqlBulkCopy has copied by reflecting on its non-public _rowsCopied field.
 */
using System.Data.SqlClient;
using System.Reflection;

namespace Cyverex.PolicyManager
{
    public static class SqlBulkCopyHelper
    {
        public static FieldInfo rowsCopiedField = null;
        public static int GetRowsCopied(this SqlBulkCopy bulkCopy)
        {
            // The FieldInfo is looked up once and cached in the static field.
            if (rowsCopiedField == null) rowsCopiedField = typeof(SqlBulkCopy).GetField("_rowsCopied", BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance);
            return (int)rowsCopiedField.GetValue(bulkCopy);
        }
    }
}
