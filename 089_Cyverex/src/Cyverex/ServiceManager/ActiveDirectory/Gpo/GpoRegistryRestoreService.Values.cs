using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Microsoft.Win32;
using System.Collections;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal partial class GpoRegistryRestoreService
    {
        /// <summary>
        /// Turns a registry setting into the hashtable the restore script reads and splats into
        /// Set-GPRegistryValue: Key, ValueName and, for a value, Value and Type (the regType codes
        /// are the registry value kinds). A "**del" Command goes along instead of a value, and the
        /// script disables the value for it.
        /// </summary>
        private static Hashtable ToRestoreHashtable(gpoRegistrySetting setting)
        {
            var hash = new Hashtable();
            hash["Key"] = setting.keyPath;

            if (setting.valueName is not null)
            {
                hash["ValueName"] = setting.valueName;
            }

            if (setting.command is not null)
            {
                hash["Command"] = setting.command;
                return hash;
            }

            object? value = setting.stringValue ?? (object?)setting.number ?? (object?)setting.longNumber ?? (object?)setting.multiString ?? setting.binary;
            if (value is not null)
            {
                hash["Value"] = value;
                hash["Type"] = (RegistryValueKind)(int)setting.regType;
            }

            return hash;
        }
    }
}
