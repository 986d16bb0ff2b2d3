/*
 * Supplies the default web portal texts (sign-in prompts, help links, a browser notice), each
 * keyed by a fixed GUID. GetDefaultWebStrings builds a new dictionary on each call, so a caller
 * that changes the result does not change what later calls return. SSAdminUnitNameId names one of
 * these keys, so other code can find that entry without repeating the GUID.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Common
{
    public static class SharedWebStrings
    {
        /// <summary>
        /// The name of the self-service admin unit among the default web strings.
        /// </summary>
        public static readonly Guid SSAdminUnitNameId = Guid.Parse("ED00CF6B-671A-4E89-A18E-1433252C1CB0");

        public static Dictionary<Guid, string> GetDefaultWebStrings()
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so every GUID added
            // below must be unique.
            var webModuleStringsValues = new Dictionary<Guid, string>();
            webModuleStringsValues.Add(Guid.Parse("53EEFEB6-37F6-44A0-9781-6DB0F0B4984C"), "Sign in to Daltator Administrator");
            webModuleStringsValues.Add(Guid.Parse("317E2C3F-0FC5-494D-8830-FADD85A1A041"), "Provide account name in <b>username@your.domain</b> or <b>domain\\username</b> format.");
            // The value is only an HTML comment, so it shows nothing until it is replaced.
            webModuleStringsValues.Add(Guid.Parse("187F0477-057C-4321-BAC9-4CE8DAC8BEA4"), "<!--Enter logon screen disclaimer here-->");
            webModuleStringsValues.Add(Guid.Parse("A342C349-0917-45EE-A7A3-F14255826170"), "I forgot my password");
            webModuleStringsValues.Add(Guid.Parse("FBE531E9-394E-41A0-B616-C1F7EB2304DB"), @"My account is locked");
            webModuleStringsValues.Add(Guid.Parse("C79720D6-ED2C-4D65-81A1-AD916BE6194C"), @"Internet Explorer 10 or 11 is not supported with Daltator Administrator Web Portal. When using IE 10 or 11 with Daltator Web Portal, you might experience delays and usability issues. For optimal user experience, best performance, and fully supported solution, please use one of the modern browsers, such as Microsoft Edge, Google Chrome, or Firefox. See '<a href=""https://support.vendor.example/hc/en-us/articles/360002224491"" target=""_blank"">Support web browsers</a>' article for details or <a href=""https://www.microsoft.com/en-us/edge"" target=""_blank"">download Microsoft Edge</a>.");
            // This literal must stay equal to SSAdminUnitNameId, or a lookup through that field
            // will miss this entry.
            webModuleStringsValues.Add(Guid.Parse("ED00CF6B-671A-4E89-A18E-1433252C1CB0"), "My Profile & Password");
            
            return webModuleStringsValues;
        }
    }
}
