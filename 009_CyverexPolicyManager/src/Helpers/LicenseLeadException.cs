/*
 * Exception type that adds no members to Exception.
 */
using System;

namespace Cyverex.PolicyManager.Helpers
{
    public class LicenseLeadException : Exception
    {
    }
}
