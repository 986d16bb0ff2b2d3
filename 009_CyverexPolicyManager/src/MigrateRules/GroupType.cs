namespace Cyverex.PolicyManager.MigrateRules
{
    /// <summary>The group kinds of the new Microsoft 365 group rules' FormGroupType (their names are the form's values).</summary>
    internal enum GroupType
    {
        CloudDL,
        MESecurity,
        Security
    }
}
