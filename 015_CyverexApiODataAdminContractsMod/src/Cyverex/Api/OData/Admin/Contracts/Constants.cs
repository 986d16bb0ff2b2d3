/*
 * Two shared constants: a namespace string and a default page size of 10,000.
 */
namespace Cyverex.Api.OData.Admin.Contracts
{
    public static class Constants
    {
        public const string Namespace = "cyverex.admin";
        public const int DefaultPageSize = 10_000;
    }
}
