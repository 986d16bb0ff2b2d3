/*
 * Keeps AWS tag keys and the Guardian tag value in one place, so they are spelled the same
 * wherever they are used.
 */
namespace Cyverex.ServiceManager.Cloud.AWS
{
    internal static class TagNames
    {
        /// <summary>
        /// nameof yields the identifier text, so the key is "ResourceGroup"; renaming this constant
        /// also changes the tag key.
        /// </summary>
        public const string ResourceGroup = nameof(ResourceGroup);
        public const string Name = nameof(Name);
        public const string CloudFormationStackName = "aws:cloudformation:stack-name";
        public const string DaltatorProduct = nameof(DaltatorProduct);
    }

    internal static class TagValues
    {
        /// <summary>
        /// Value used together with the DaltatorProduct tag key.
        /// </summary>
        public const string Guardian = "Guardian";
    }
}
