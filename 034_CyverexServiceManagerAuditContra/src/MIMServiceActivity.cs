namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Contains all the member definitions of MIMService activities.
    /// </summary>
    public static class MIMServiceActivity
    {
        /// <summary>
        /// Group
        /// </summary>
        public static class Group
        {
            /// <summary>
            /// Add Member
            /// </summary>
            public const string AddMember = "Add Member";
            /// <summary>
            /// Add Owner to Group
            /// </summary>
            public const string AddOwnerToGroup = "Add Owner to Group";
            /// <summary>
            /// Create Group
            /// </summary>
            public const string CreateGroup = "Create Group";
            /// <summary>
            /// Delete Group
            /// </summary>
            public const string Delete = "Delete Group";
            /// <summary>
            /// Remove Member
            /// </summary>
            public const string RemoveMember = "Remove Member";
            /// <summary>
            /// Remove Owner from Group
            /// </summary>
            public const string RemoveOwnerFromGroup = "Remove Owner from Group";
            /// <summary>
            /// Update Group
            /// </summary>
            public const string Update = "Update Group";
        }

        /// <summary>
        /// User
        /// </summary>
        public static class User
        {
            /// <summary>
            /// User Password Registration
            /// </summary>
            public const string UserPasswordRegistration = "User Password Registration";
            /// <summary>
            /// User Password Reset
            /// </summary>
            public const string UserPasswordReset = "User Password Reset";
        }
    }
}
