/*
 * Converts an EFS policy input into registry settings under the Windows NT\CurrentVersion\EFS key
 * and a gpoEFSSettings model. The AllowEFS state and the options bitmask are stored as they are.
 * Each option bit is decoded into its own policy state. Cache timeout and key length become
 * nullable fields that are left empty when they do not apply.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Format = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.Core.gpoString;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class EFSSettingsConverter : GpoSettingConverterBase
{
    private const string EFSKeyPath = @"Software\Policies\Microsoft\Windows NT\CurrentVersion\EFS";
    private const string AllowEFSValueName = "EfsConfiguration";
    private const string OptionsValueName = "EfsOptions";
    private const string CacheTimeoutValueName = "CacheTimeout";
    private const string KeyLenValueName = "RsaKeyLength";
    private const string TemplateNameValueName = "TemplateName";

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        policyState allowEFS = Get<policyState>(input, "AllowEFS");
        efsOptions options = Get<efsOptions>(input, "Options");

        // An option counts as Enabled when its bit is clear. For example, options that contain the
        // EncryptMyDocs bit make encryptMyDocs Disabled.
        policyState GetOptionState(efsOptions flag) => (options & flag) == 0 ? policyState.Enabled : policyState.Disabled;

        uint cacheTimeout = Get<uint>(input, CacheTimeoutValueName);
        // The key length is read from the input entry "KeyLen" but written under the registry name
        // "RsaKeyLength".
        uint keyLen = Get<uint>(input, "KeyLen");
        string? templateName = Get<string>(input, TemplateNameValueName);

        // These four values are always written, even when the option bit makes the cache timeout
        // unused in the model or the key length is zero.
        List<gpoRegistrySetting> registrySettings = new List<gpoRegistrySetting>
        {
            MakeRegistrySetting(EFSKeyPath, AllowEFSValueName, (int)allowEFS, regType.Number, context.GPOScope),
            MakeRegistrySetting(EFSKeyPath, OptionsValueName, (int)options, regType.Number, context.GPOScope),
            MakeRegistrySetting(EFSKeyPath, CacheTimeoutValueName, cacheTimeout, regType.Number, context.GPOScope),
            MakeRegistrySetting(EFSKeyPath, KeyLenValueName, keyLen, regType.Number, context.GPOScope)
        };

        // A template name is written when it is not null, even if it is empty or whitespace, while
        // the model below treats whitespace as null.
        if(templateName != null)
        {
            registrySettings.Add(MakeRegistrySetting(EFSKeyPath, TemplateNameValueName, templateName, regType.String, context.GPOScope));
        }

        gpoEFSSettings rst = new gpoEFSSettings
        {             
            allowEFS = allowEFS,
            cacheTimeout = ((options & efsOptions.CacheTimeoutOccurs) == 0) ? (long?)null : cacheTimeout,
            keyLen = keyLen == 0 ? (long?)null : keyLen,
            templateName = (string.IsNullOrWhiteSpace(templateName)) ? null : templateName,
            encryptMyDocs = GetOptionState(efsOptions.EncryptMyDocs),
            symmetricKey = GetOptionState(efsOptions.SymmetricKey),
            allowSelfSigned = GetOptionState(efsOptions.AllowSelfSigned),
            cacheTimeoutOccurs = GetOptionState(efsOptions.CacheTimeoutOccurs),
            cacheFlushOnWorkstationLock = GetOptionState(efsOptions.CacheFlushOnWorkstationLock),
            requireSmartCard = GetOptionState(efsOptions.RequireSmartCard),
            pageFileEncryption = GetOptionState(efsOptions.PageFileEncryption),
            enableKeyBackup = GetOptionState(efsOptions.EnableKeyBackup),
            noEllipticCurveCryptography = GetOptionState(efsOptions.NoEllipticCurveCryptography),
            requireEllipticCurveCryptography = GetOptionState(efsOptions.RequireEllipticCurveCryptography),
            name = ResPath.Properties,
            path = string.Join(Format.SlashDelimiter, context.Path, ResPath.EncryptingFileSystem),
            registrySettings = registrySettings.ToArray(),
        };

        return rst;
    }
}
