/*
 * Holds the string names of actions and their parameter names as constants, grouped in nested
 * static classes so callers write a path such as Actions.RunSQLSelect.Parameters.Query.
 */
using Cyverex.Api.OData.Admin.Contracts;

namespace Cyverex.Api.OData.Admin.Contracts
{
    public static class Actions
    {
        public static class Execute
        {
            public const string Name = "execute";
        }

        public static class RunSQLSelect
        {
            public const string Name = "runSQLSelect";

            public static class Parameters
            {
                public const string Query = "query";
            }
        }

        public static class WebActionExecute
        {
            /// <summary>
            /// Same value as Execute.Name, so both constants give one action name.
            /// </summary>
            public const string Name = "execute";

            public static class Parameters
            {
                public const string QueryResult = "queryResult";
            }
        }
    }
}
