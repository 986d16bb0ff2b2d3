/*
 * Declares the job enums: recovery methods, schedule parts (weekday, month, day of month), DNS
 * installation choice, execution result and state, failed-site handling, job types, plan
 * population, replication option, rule priority and run mode. None is marked [Flags], so their
 * hex-written values are single choices, not bits to combine.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <ignore/>
    public enum controllerRecoveryMethod
    {
        none = 0x0,
        restoreFromBackup = 0x1,
        restoreToCleanOS = 0x2,
        repromoteAD = 0x3,
        promoteADFromBackup = 0x4,
        promoteAD = 0x5,
        depromoteAD = 0x6,
        removeDC = 0x7
    }

    /// <ignore/>
    public enum dayOfWeek
    {
        /// <summary>
        /// Numbers match System.DayOfWeek, where Sunday is also 0, so a cast between the two keeps
        /// the day.
        /// </summary>
        sunday = 0,
        monday = 1,
        tuesday = 2,
        wednesday = 3,
        thursday = 4,
        friday = 5,
        saturday = 6
    }

    /// <ignore/>
    public enum dnsServerInstallationSettings
    {
        dontChange = 0,
        install = 0x01,
        dontInstall = 0x02
    }

    /// <ignore/>
    public enum executionResult
    {
        none = 0x0,

        success = 0x1,

        warning = 0x2,

        failure = 0x3,

        cancelled = 0x4,

        skipped = 0x5
    }

    /// <ignore/>
    public enum executionState
    {
        none = 0x0,

        running = 0x1,

        idle = 0x2
    }

    /// <ignore/>
    public enum failedSiteAction
    {
        delete = 0,

        shutdown = 1,

        keepRunning = 2
    }

    /// <ignore/>
    public enum jobType
    {
        backup = 0,
        backupActiveDirectory = 1,
        backupOffice365 = 2,
        restore = 3,
        restoreActiveDirectory = 4,
        restoreOffice365 = 5,
        SaveAndLogOff = 6
    }

    /// <ignore/>
    public enum month
    {
        /// <summary>
        /// Zero-based: january is 0 and december 11, one less than DateTime.Month, so 3 here is
        /// april while DateTime.Month 3 is March.
        /// </summary>
        january = 0,
        february = 1,
        march = 2,
        april = 3,
        may = 4,
        june = 5,
        july = 6,
        august = 7,
        september = 8,
        october = 9,
        november = 10,
        december = 11
    }

    /// <ignore/>
    public enum monthDayNumber
    {
        first = 0,
        second = 1,
        third = 2,
        fourth = 3,
        last = 4,
    }

    /// <ignore/>
    public enum planPopulationMethod
    {
        selectedBackups = 0,
        allControllers = 1,
        domainsFromBackups = 2
    }

    /// <ignore/>
    public enum replicationOption
    {
        @default = 0,
        byAgent = 1,
        byService = 2
    }

    /// <ignore/>
    public enum rulePriority
    {
        /// <summary>
        /// In decimal, default is 0, high 1000, medium 2000 and low 3000, so sorting ascending by
        /// value puts default before high.
        /// </summary>
        @default = 0x000,
        high = 0x3E8,
        medium = 0x7D0,
        low = 0xBB8
    }

    /// <ignore/>
    public enum ruleRunMode
    {
        none = 0,
        continuous = 1,
        scheduled = 2,
        manual = 3,
        verification = 4,
        system = 5
    }
}
