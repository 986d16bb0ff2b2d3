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

    }
}
