/*
 * Turns enum values into CSV text. A severity of none becomes a localized message. A value whose
 * string matches a possible-values item becomes that item's name. Anything else is pascalized. The
 * CsvHelper override passes no possible values, so only the severity and pascalize paths apply
 * there.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using System.Linq;

namespace Cyverex.ServiceManager.Reporting.Csv;

internal class CsvEnumConverter : DefaultTypeConverter
{
    #region Constructors
    #endregion

    #region Methods
    public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
    {
        return ConvertToString(value, null);
    }

    public static string ConvertToString(object value, PossibleValues pvs)
    {
        if (value is severity severity)
        {
            if (severity == severity.none)
            {
                return Messages.Reporting_NoneSeverity;
            }
        }

        string strValue = value?.ToString();
        if (pvs != null)
        {
            if (pvs.Items?.Any() == true)
            {
                // Compares the value's string with each item's value string through Is, and the
                // first match wins.
                var pvi = pvs.Items
                    .FirstOrDefault(pvi => strValue.Is(pvi.Value.ToString()));
                if (pvi != null)
                {
                    return pvi.Name;
                }
            }
        }

        return strValue.Pascalize();
    }
    #endregion
}
