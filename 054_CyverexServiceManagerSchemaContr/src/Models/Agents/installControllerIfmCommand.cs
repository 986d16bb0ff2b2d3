/*
 * Describes a variant of the install-controller command that installs from backup media. It adds
 * backup locations and an encrypted passphrase, all stored through the inherited
 * GetMember/SetMember accessors.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Install Domain Controller")]
    public class installControllerIfmCommand : installControllerCommand
    {
        public installControllerIfmCommand()
        {
            // This body runs after the base constructor, so these values replace any the base
            // class sets.
            objectType = "cyverex.graph.installControllerIfmCommand";
            name = "InstallDCFromMedia";
        }

        /// <summary>
        /// Unlike the restore command's backupPath, this one is not marked Required.
        /// </summary>
        public string? backupPath
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string[]? alternateBackupPath
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        /// <summary>
        /// The passphrase is marked Encrypted.
        /// </summary>
        [Encrypted]
        public string? passphrase
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
