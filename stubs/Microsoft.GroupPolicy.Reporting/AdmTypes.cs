// Stand-in for the ADM types of Windows' Group Policy reporting library (Microsoft.GroupPolicy.Reporting), which no
// registry serves. Only the members that 089's AdmPolicyElementConverter calls, written from those calls.
using System.Reflection;

namespace Microsoft.GroupPolicy.Reporting
{
    /// <summary>
    /// Names shared by the ADM (administrative template) report objects.
    /// </summary>
    public static class ADMObject
    {
        /// <summary>
        /// The base type name of the policy parts (PartNumeric, PartCheckBox, PartListBox, ...) that are written to the registry.
        /// </summary>
        public const string GPO_REGISTRY_SETTING_TYPE_NAME = "Part";
    }

    /// <summary>
    /// Helpers for the parts of an ADM policy element.
    /// </summary>
    public static class ADMElement
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The id that the policy definition gives the part (its "id" attribute); null when the object carries none.
        /// </summary>
        public static string GetUidFromValue(object value)
        {
            var type = value?.GetType();
            if (type is null)
            {
                return null;
            }

            if (type.GetProperty("Id", Members) is PropertyInfo property)
            {
                return property.GetValue(value)?.ToString();
            }

            return type.GetField("m_strId", Members)?.GetValue(value)?.ToString();
        }
    }

    /// <summary>
    /// The value of a part whose policy is disabled: no value is written.
    /// </summary>
    public class DisabledSetting
    {
        public object Value => null;
    }
}
