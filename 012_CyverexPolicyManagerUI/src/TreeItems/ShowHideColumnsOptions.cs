/*
 * Bit flags for hiding license grid columns. Each value is a distinct power of two, so options
 * combine with bitwise OR.
 */
using System;

namespace Cyverex.PolicyManagerUI.TreeItems
{
    [Flags]
    public enum ShowHideColumnsOptions
    {
        HideLicenseWithNoQuota = 1,

        HidePricingInformation = 2,

        HideQuotaColumns = 4,

        HideAssignedColumns = 8,

        HideUnassignedColumns = 16,

        HideOverageColumns = 32,
    }
}
