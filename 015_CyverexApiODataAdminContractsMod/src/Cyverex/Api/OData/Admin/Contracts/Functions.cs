/*
 * Holds the getProperties function name and its cyverexObject parameter name as nested string
 * constants, laid out like Actions.
 */
namespace Cyverex.Api.OData.Admin.Contracts
{
    public static class Functions
    {
        public static class GetProperties
        {
            public const string Name = "getProperties";

            public static class Parameters
            {
                public const string CyverexObject = "cyverexObject";
            }
        }
    }
}
