/*
 * Flag bits with no zero member, so an empty set prints as "0"; the two elliptic-curve flags are
 * separate bits and can both be set.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

[Flags]
public enum efsOptions
{
    EncryptMyDocs = 0x00000001,
    SymmetricKey = 0x00000002,
    AllowSelfSigned = 0x00000004,
    CacheTimeoutOccurs = 0x00000010,
    CacheFlushOnWorkstationLock = 0x00000020,
    RequireSmartCard = 0x00000100,
    PageFileEncryption = 0x00000200,
    EnableKeyBackup = 0x00000400,
    NoEllipticCurveCryptography = 0x00001000,
    RequireEllipticCurveCryptography = 0x00002000
}
