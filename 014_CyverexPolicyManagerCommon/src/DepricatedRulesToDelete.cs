/*
 * Twelve rule Guids held in a public static array.
 */
using System;

namespace Cyverex.PolicyManager.Common
{
    public static class DepricatedRulesToDelete
    {
        /// <summary>
        /// The first two entries also appear in DataAccessRulesAndCommands.RulesList, so one Guid
        /// can belong to both sets.
        /// </summary>
        public static Guid[] RulesList =
        {
            new Guid("a1250f79-c2b4-4992-a9db-bc0275c6fac4"),
            new Guid("f5eeaca1-1de1-4335-b723-f26305f24714"),
            new Guid("4dbb10fb-3dad-4abd-aa85-d964ab82218d"),
            new Guid("6ffb8c19-7afb-4925-a302-974b82c95b23"),
            new Guid("e70487ff-e60a-4317-963d-bad54f7883f3"),
            new Guid("02b31edc-3451-4446-8298-baf6f321d823"),
            new Guid("00000000-0000-0000-0000-000000000014"),
            new Guid("00000000-0000-0000-0000-000000000015"),
            new Guid("00000000-0000-0000-0000-000000000017"),
            new Guid("a8cdd07f-c1cc-4f68-9742-61bdc8fd68bc"),
            new Guid("ea2915d4-e0f4-4a99-bf7a-71e3328c1fa9"),
            new Guid("b8e5ec46-c901-43b1-85fb-1ddc1f13fd5f")
        };
    }
}
