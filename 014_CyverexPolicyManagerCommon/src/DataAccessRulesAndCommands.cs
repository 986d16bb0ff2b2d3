/*
 * Fixed sets of rule Guids and command names, exposed as public static arrays for membership
 * lookups.
 */
using System;

namespace Cyverex.PolicyManager.Common
{
    public static class DataAccessRulesAndCommands
    {
        /// <summary>
        /// Holds twenty-four rule ids. Two of them, a1250f79-… and f5eeaca1-…, also appear in
        /// DepricatedRulesToDelete.RulesList. The field is not readonly and array elements are
        /// writable, so other code can change the contents after startup. Lookups are linear scans
        /// through the array.
        /// </summary>
        public static Guid[] RulesList =
        {
            new Guid("a1250f79-c2b4-4992-a9db-bc0275c6fac4"),
            new Guid("a4221f7c-1488-4736-b7dd-183378d4818e"),
            new Guid("4f4ee0e4-3523-4f5b-a0ac-496485966f7f"),
            new Guid("e315e11b-414d-462b-9113-66fd857cbfaa"),
            new Guid("f5eeaca1-1de1-4335-b723-f26305f24714"),
            new Guid("d7f6e3b4-e8e7-4759-81f5-94ff9bc51098"),
            new Guid("d431daee-9840-461b-b5f7-86fcaef27c68"),
            new Guid("2ced354a-1ad8-4139-885c-a8eec6668486"),
            new Guid("fe6d22e4-34df-4513-a58f-5c31c1090e09"),
            new Guid("fa0c7b85-203a-4717-b462-939137b5f6f6"),
            new Guid("116c96dd-6763-430f-a570-3236a9588e4d"),
            new Guid("02afc1e5-e778-43d7-90df-faa091e10803"),
            new Guid("def65335-8a45-495e-b4dd-0febb99c69ea"),
            new Guid("5b1d47fc-8a16-4646-98d7-7cf6691a242d"),
            new Guid("5c676fc4-5949-4560-9e44-23c3e7a63978"),
            new Guid("3f129255-b014-4e13-b21a-97fc94cfb203"),
            new Guid("610d6e66-bd99-4e89-a918-28045d2aff45"),
            new Guid("2086d00e-21c4-4332-8ae2-b20feffecef4"),
            new Guid("b7e20de4-b1f3-4a60-9d18-022010d8e09a"),
            new Guid("ac599dbc-950c-4dbd-8923-90ceaafc41dc"),
            new Guid("43234963-7f87-49a5-8924-f1d3d75a6a89"),
            new Guid("6d293b6e-b3aa-401e-8f40-f9e3cb4593fb"),
            new Guid("bb992162-b984-41e4-9247-842eb5112925"),
            new Guid("d396ad42-bca2-4f93-bbdf-a39d8f69b0e5"),
        };

        /// <summary>
        /// Holds one command name in a one-element array, also assignable because the field is not
        /// readonly.
        /// </summary>
        public static string[] Commands =
        {
            "Utils.GetSQLTableData"
        };
    }
}
