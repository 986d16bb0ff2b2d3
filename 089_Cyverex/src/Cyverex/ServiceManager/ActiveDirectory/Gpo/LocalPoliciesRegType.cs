namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    /// <summary>
    /// Registry value type codes as written in security template files.
    /// </summary>
    public enum LocalPoliciesRegType
    {
        REG_NONE = 0, // No value type 
        REG_SZ = 1, // Unicode null terminated string 
        REG_EXPAND_SZ = 2, // Unicode null terminated string 
        REG_BINARY = 3, // Free form binary 
        REG_DWORD = 4,  // 32-bit number 
        /// <summary>
        /// Both 7 and 8 are kept as multi-string, so parsing must accept either.
        /// </summary>
        REG_MULTI_SZ = 7,
        REG_MULTI_SZ_2 = 8
    }
}
