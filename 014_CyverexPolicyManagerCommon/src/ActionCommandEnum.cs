namespace Cyverex.PolicyManager.Common
{

    using System.Runtime.Serialization;

    /// <summary>
    /// This enum is used to understand which command to run in important flow between UI and  module loading  - when you need ,run plain command set ,when you need run already Preview in UI ,when just preview. 
    /// </summary>
    [DataContract, System.Flags, System.Serializable]
    public enum ActionCommandEnum
    {
        /// <summary>
        /// RunRule is zero, so HasFlag(RunRule) is always true; test for it by equality.
        /// </summary>
        [EnumMember]
        RunRule = 0,
        [EnumMember]
        RunGroup = 1,
        [EnumMember]
        PreviewGroup = 2,
        [EnumMember]
        PreviewRule = 4,
        [EnumMember]
        RunWebRule = 8,
        [EnumMember]
        PreCreateFullSession = 16,
        [EnumMember]
        CheckConsent = 32,
        [EnumMember]
        CheckRestriction = 64,
        [EnumMember]
        ExecGroupPolicyRuleWithoutUndone = 128,
        [EnumMember]
        ExecOneRuleWithUndone = 256,
        [EnumMember]
        ExploreWithPsQuery = 512,
        [EnumMember]
        GroupMainExecutionProcessOperation = 1024,
        [EnumMember]
        Ping_Session = 2048,
        [EnumMember]
        PolicyRun = 4096,
        [EnumMember]
        PreviewMembersGroupOperation = 8192,
        [EnumMember]
        RunActionPowerShellScript = 16384,
        [EnumMember]
        RunActionPreviewPowerShellScript = 32768,
        [EnumMember]
        RunPowerShellScript = 65536,
        [EnumMember]
        RunPreviewPowerShellScript = 131072,
        [EnumMember]
        RunWebCommand = 262144,
        [EnumMember]
        ShowData = 524288,
        [EnumMember]
        TurnOnRemote = 1048576,
        [EnumMember]
        WebActionWithRule = 2097152,
        [EnumMember]
        WebCommand = 4194304,

    }
}
