using System;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// Fixed ids of the built-in virtual attributes DbManager.InsertPredefinedVirtualAttributes seeds (each named
    /// as its field without "Id"); they stay the same in every installation, so rules and replicas can name them.
    /// </summary>
    public static class VirtualAttributesDefs
    {
        public static readonly Guid csvaIsSuspendedId = new Guid("27cde6d4-7229-4c65-b13f-047ea76b3204");
        public static readonly Guid csvaSuspendInformationId = new Guid("2d0e9cac-d532-4811-b28d-7934a55eba99");
        public static readonly Guid csvaLastFileAccessTimestampId = new Guid("b1b753a3-1339-478c-87da-8a144a21b8ba");
        public static readonly Guid csvaLastPostId = new Guid("7dff9639-ff60-450e-a08f-533c6b8efad7");
        public static readonly Guid csvaPublishedGroupId = new Guid("41b0d842-da42-4776-b44c-dfd362b6cc0b");
        public static readonly Guid csvaRestrictedGroupRuleId = new Guid("1038633a-35d5-4586-9e1f-1bdb71eb3697");
        public static readonly Guid csvaTreatAsContainerId = new Guid("e7a74e2d-ba15-40c9-9266-9cfcf5755ce7");
        public static readonly Guid csvaLicenseProfileId = new Guid("d00787ef-9767-4e45-8060-33f764e57d24");
        public static readonly Guid csvaFamilyGroupId = new Guid("ad029e7c-b5ce-4408-9686-7b48e5d2f05b");
    }
}
