/*
 * Reads and writes the Office365_IsSSCert flag as a Boolean string; ToSetting writes "True" or
 * "False", which IsSSCert reads back case-insensitively.
 */
using System;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public static class ExtSetIsSSCertExtensions
    {
        public static bool? IsSSCert(this ExtSetVal val)
        {
            // A blank or missing setting gives null, so unset stays distinct from false.
            if (string.IsNullOrWhiteSpace(val?.Val))
            {
                return null;
            }

            return StringComparer.OrdinalIgnoreCase.Equals(Boolean.TrueString, val.Val);
        }

        public static ExtSetVal ToSetting(bool isSSCert)
        {
            return new ExtSetVal
            {
                Id = "Office365_IsSSCert",
                Val = isSSCert.ToString()
            };
        }
    }
}
