/*
 * DisplayItemWraper holds one cell value of a dynamic grid row in string, integer or decimal form,
 * with a tag saying which form applies. Its ToString formats the cell according to the enforcement
 * mode and the column name. CustomerSorter compares two DynamicListItem rows on one column. For
 * wrapped cells it uses the typed value; for other cells it compares their text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Windows.Threading;
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Office365AdminUnits;
using Cyverex.PolicyManagerUI.AddIns.CommonDialogs;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    public class DisplayItemWraper
    {
        /// <summary>
        /// Returns only the string form, whatever ValueType says.
        /// </summary>
        public object GetRawWal()
        {
            return ValueStr;
        }

        public DynamicListItem DlItem { get; set; }

        public DisplayItemWraper(LicenseEnforcementQuotaModeEnum enfMode, DisplayItemStorType valType, string colName, decimal valDec, int valInt,
            string valStr = "")
        {
            EnfMode = enfMode;
            ValueType = valType;
            ValueInt = valInt;
            ValueDec = valDec;
            ValueStr = valStr;
            ColumnName = colName;
        }

        public LicenseEnforcementQuotaModeEnum EnfMode { get; set; }
        public DisplayItemStorType ValueType { get; set; }
        public decimal ValueDec { get; set; }
        public int ValueInt { get; set; }
        public string ValueStr { get; set; }

        public string ColumnName { get; set; }

        public override string ToString()
        {

            // When enforcement is None, the quota-related columns, recognised by their name
            // suffix, show dashes instead of a value.
            if (EnfMode == LicenseEnforcementQuotaModeEnum.None)
            {
                if (ColumnName.EndsWith("_____QuotaLimit") ||
                    ColumnName.EndsWith("_____Unassigned") ||
                    ColumnName.EndsWith("_____Overage") ||
                    ColumnName.EndsWith("_____OverageCost") ||
                    ColumnName.EndsWith("_____UnassignedCost") ||
                    ColumnName.EndsWith("_____AllowOverage"))
                {
                    return "------";
                }
            }

            if (ValueType == DisplayItemStorType.Integer)
                return ValueInt.ToString();

            if (ValueType == DisplayItemStorType.Decimal)
            {
                // A nonzero OverageCost is shown in parentheses using the current culture's
                // currency format; for example, 12.5 under en-US becomes "($12.50)". Zero is shown
                // without parentheses.
                if(ValueDec != 0 && ColumnName.EndsWith("OverageCost") )
                    return "(" + ValueDec.ToString("C") + ")";
                else
                    return ValueDec.ToString("C");
            }

            if (ValueType == DisplayItemStorType.String)
                return ValueStr;

            return "<Not Implemented>";
        }
    }

    public class CustomerSorter : IComparer
    {
        public CustomerSorter(
            ListSortDirection direction,
            Office365LicenseQuotas parentVM,
            string columnName)
        {
            Direction = direction;
            ParentVM = parentVM;
            ColumnName = columnName;
        }

        public Office365LicenseQuotas ParentVM { get; set; }

        public ListSortDirection Direction { get; set; }
        public string ColumnName { get; set; }

        /// <summary>
        /// Descending order swaps the operands instead of negating the result. Only the left cell's
        /// ValueType picks the field that is compared. Null members compare as empty strings.
        /// Unwrapped values are compared by their ToString text. A pair that is not two
        /// DynamicListItem rows, or a ValueType the code does not handle, counts as equal.
        /// </summary>
        public int Compare(object x, object y)
        {
            DynamicListItem a = x as DynamicListItem;
            DynamicListItem b = y as DynamicListItem;
            if (a != null && b != null)
            {
                var l = a.GetMemberContent(ColumnName) ?? string.Empty;
                object r = b.GetMemberContent(ColumnName) ?? string.Empty;

                if (l is DisplayItemWraper)
                {
                    DisplayItemWraper xx = (DisplayItemWraper)l;
                    DisplayItemWraper yy = (DisplayItemWraper)r;

                    if (Direction == ListSortDirection.Descending)
                    {
                        var tmp = xx;
                        xx = yy;
                        yy = tmp;
                    }

                    if (xx.ValueType == DisplayItemStorType.String)
                    {
                        return
                            xx.ValueStr.CompareTo(yy.ValueStr);
                    }
                    else if (xx.ValueType == DisplayItemStorType.Integer)
                    {
                        return
                            xx.ValueInt.CompareTo(yy.ValueInt);
                    }
                    else if (xx.ValueType == DisplayItemStorType.Decimal)
                    {
                        return
                            xx.ValueDec.CompareTo(yy.ValueDec);
                    }
                }
                else
                {
                    return l.ToString().CompareTo(r.ToString());
                }
            }
            return 0;
        }
    }
}
