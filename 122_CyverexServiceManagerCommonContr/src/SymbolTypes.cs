/*
 * Defines combinable byte flags for the symbol classes passed to password generation.
 */
namespace Cyverex.ServiceManager.Common.Contracts;

[Flags]
public enum SymbolTypes : byte
{
    Latin = 1 << 0,
    Numbers = 1 << 1,
    Special = 1 << 2,
    Upper = 1 << 3,
    Lower = 1 << 4,
    /// <summary>
    /// These aliases share the values of Upper and Lower.
    /// </summary>
    UpperCase = Upper,
    LowerCase = Lower,
    /// <summary>
    /// 1|2|4|8|16 gives 31.
    /// </summary>
    All = Latin | Numbers | Special | Upper | Lower
}
