/*
 * Decides whether an Azure environment name is one of the fixed GCCHigh environment names,
 * comparing case-insensitively; blank input yields null rather than false.
 */
using System;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public static class ExtSetAzEnvExtensions
    {
        private static readonly string[] GCCHighEnvs =
        {
            "USGovernment",
            "AzureUSGovernmentCloud"
        };

        static ExtSetAzEnvExtensions()
        {
            // BinarySearch below requires the array to be sorted with the same comparer it
            // searches with, so the sort runs once here.
            Array.Sort(GCCHighEnvs, StringComparer.OrdinalIgnoreCase);
        }

        public static bool? IsGCCHigh(this ExtSetVal val)
        {
            if (string.IsNullOrWhiteSpace(val?.Val))
            {
                return null;
            }

            return Array.BinarySearch(GCCHighEnvs, val.Val, StringComparer.OrdinalIgnoreCase) >= 0;
        }

        public static bool? IsGCCHigh(string val)
        {
            if (string.IsNullOrWhiteSpace(val))
            {
                return null;
            }

            return Array.BinarySearch(GCCHighEnvs, val, StringComparer.OrdinalIgnoreCase) >= 0;
        }
    }
}
