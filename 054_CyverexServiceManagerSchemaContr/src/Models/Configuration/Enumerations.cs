/*
 * Declares the configuration enums: database kinds, cloud types, cloud site deployment and
 * recovery status, consent and device code states, credential and service types, directory roles,
 * product update settings and recovery site access. Only fsmoRole is marked [Flags], so only its
 * combined values format as lists of member names.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    /// <ignore/>
    public enum archiveDatabaseType
    {
        configuration = 0,
        archive = 1,
        readOnlyArchive = 2
    }

    /// <ignore/>
    public enum azureCloudType
    {
        Global = 0,
        US = 1,
        Germany = 2,
        China = 3,
        AzureUSGovernmentCloud = 4,
        AzurePPE = 5,
        AzureOneBox = 6
    }

    /// <ignore/>
    public enum cloudSiteDeploymentStatus
    {
        /// <summary>
        /// Same members and numbers as cloudSiteRecoveryStatus, so 2 is completed in both.
        /// </summary>
        none = 0,
        inProgress = 1,
        completed = 2,
        failed = 3
    }

    /// <ignore/>
    public enum cloudSiteRecoveryStatus
    {
        none = 0,
        inProgress = 1,
        completed = 2,
        failed = 3
    }

    /// <ignore/>
    public enum consentState
    {
        notChecked = 0,
        /// <summary>
        /// After notChecked each state is a distinct bit, yet the type has no [Flags] attribute, so
        /// a combination such as notGranted | partiallyGranted (6) has no name and formats as its
        /// number.
        /// </summary>
        invalidCredentials = 1,
        notGranted = 2,
        partiallyGranted = 4,
        granted = 8
    }

    /// <ignore/>
    public enum credentialType
    {
        /// <summary>
        /// undefined is 0, so an unset credential type reads as undefined.
        /// </summary>
        undefined = 0,
        azureAD = 1,
        activeDirectory = 2,
        exchangeOnline = 3,
        databaseStorage = 4,
        networkStorage = 5,
        managedHost = 6,
        generic = 7,
        azureResources = 8,
        awsResources = 9,
        // An application's own credentials: a client secret and a certificate (thumbprint).
        appPassword = 10,
        appToken = 11
    }

    /// <ignore/>
    public enum deviceCodeStatus
    {
        unknown = 0,
        success = 1,
        pending = 2,
        declined = 3,
        badCode = 4,
        expired = 5
    }

    /// <ignore/>
    [Flags]
    public enum fsmoRole
    {
        none = 0,

        /// <summary>
        /// Each role is one bit: a holder of all five roles carries 0x1F (31), and pDCEmulator |
        /// rIDMaster is 0xC.
        /// </summary>
        schemaMaster = 0x1,

        domainNamingMaster = 0x2,

        pDCEmulator = 0x4,

        rIDMaster = 0x8,

        infrastructureMaster = 0x10
    }

    /// <ignore/>
    public enum productUpdateNewVersionAction
    {
        inform = 0,
        /// <summary>
        /// 1 is unused, so only 0 and 2 are named.
        /// </summary>
        schedule = 2
    }

    /// <ignore/>
    public enum productUpdateStatus
    {
        /// <summary>
        /// Despite the hex form, the values run 0 to 4 and are not flags.
        /// </summary>
        upToDate = 0x00,
        newVersionAvailable = 0x01,
        productUpdateScheduled = 0x02,
        disabled = 0x03,
        upToDateCancelSynced = 0x04
    }

    /// <ignore/>
    public enum recoverySiteAccess
    {
        noAccess = 0,
        bastionHost = 1,
        publicIpAddresses = 2
    }

    /// <ignore/>
    public enum serviceType
    {
        undefined = 0,

        /// <summary>
        /// Values are sequential, not bits: exchangeOnline (0x3) equals azureAD | activeDirectory,
        /// so a combination cannot be told apart from a single service.
        /// </summary>
        azureAD = 0x1,

        activeDirectory = 0x2,

        exchangeOnline = 0x3,

        azureRM = 0x4
    }
}
