/*
 * Checks a passphrase against the hash stored in a backup's unpacked metadata. Both
 * ValidateBackupPassword overloads end in the same comparison, and the string overload first
 * fetches the backup set by id through the request service. CheckBackupPassword turns a failed
 * check into exceptions, and CreateHash produces the hash format that the comparison expects.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.ForestRecovery;
using Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement;
using log4net;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.ServiceManager.ForestRecovery
{
    internal class BackupValidator : IBackupValidator
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;
        private readonly IJsonSerializer serializer;
        private readonly IBackupMetadata backupMetadata;

        public BackupValidator(ILog logger, IRequestService requestService, IJsonSerializer serializer, IBackupMetadata backupMetadata)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.serializer = serializer;
            this.backupMetadata = backupMetadata;
        }

        public bool ValidateBackupPassword(backupSet backup, string passphrase)
        {
            var metadata = backupMetadata.UnpackBackupMetadata(backup);
            var expected = metadata?.passphraseHash;
            var actual = CreateHash(passphrase);
            // When either hash is missing, the result is true only if both are missing, so an
            // empty passphrase passes against metadata that has no stored hash.
            if (actual == null || expected == null)
            {
                return actual == expected;
            }
            // Compares the bytes of the two Base64 strings in time that does not depend on where
            // they differ; strings of different lengths give false.
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(actual), Encoding.UTF8.GetBytes(expected));
        }

        public async Task<bool> ValidateBackupPassword(string backupId, string passphrase)
        {
            var backup = await requestService.TryGetAsync<backupSet>(GraphPath.Build(GraphPath.BackupSets, backupId), flow: ExecutionFlow.Serial);
            return ValidateBackupPassword(backup, passphrase);
        }

        public void CheckBackupPassword(backupSet backup, string passphrase)
        {
            // Unencrypted backups pass with any passphrase; for encrypted ones, an empty
            // passphrase and a mismatch raise different exceptions.
            if (backup.isEncrypted)
            {
                if (string.IsNullOrEmpty(passphrase))
                {
                    throw new NotFoundException(Errors.Forest_BackupPasswordIsRequired);
                }
                else if (!ValidateBackupPassword(backup, passphrase))
                {
                    throw new BadRequestException(Errors.Forest_WrongBackupPassword);
                }
            }
        }

        public static string? CreateHash(string? str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            // A 32-byte SHA-256 digest always encodes to 44 Base64 characters, and null or empty
            // input yields null instead.
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(str)));
        }
    }
}
