/*
 * Default restore options. Unset members fall back to language defaults: false for flags, zero for
 * UndeleteLinkDepth.
 */
using System;

namespace Cyverex.ServiceManager.Backup.Contracts.Settings
{
    public sealed class RestoreSettings
    {
        public bool CreateHardDeletedObjects { get; set; } = true;

        public bool RestoreParentContainers { get; set; }

        public bool RestoreDeletedChildren { get; set; }

        /// <summary>
        /// Defaults to one hour.
        /// </summary>
        public int RestoreDeletedChildrenLastHours { get; set; } = 1;

        public bool UndeleteLinkedObjects { get; set; } = true;

        /// <summary>
        /// Defaults to zero, since no initializer is given.
        /// </summary>
        public int UndeleteLinkDepth { get; set; }

        /// <summary>
        /// Defaults to ten minutes.
        /// </summary>
        public TimeSpan PostCreateWaitTimeout { get; set; } = TimeSpan.FromMinutes(10);

        public bool BackupRestoredItems { get; set; } = true;

        /// <summary>
        /// The three Exchange spans default to 30 minutes, 3 hours and 5 minutes.
        /// </summary>
        public TimeSpan ExchangeMetadataFrame { get; set; } = TimeSpan.FromMinutes(30);

        public TimeSpan ExchangeLicenseFrame { get; set; } = TimeSpan.FromHours(3);

        public TimeSpan ExchangeResetTimeout { get; set; } = TimeSpan.FromMinutes(5);
    }
}
