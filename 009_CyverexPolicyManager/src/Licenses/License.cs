using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Licenses
{
    /// <summary>
    /// Defines the <see cref="Tier" />
    /// </summary>
    public sealed class Tier
    {
        #region Fields

        /// <summary>
        /// Defines the Level
        /// </summary>
        public int Level;

        /// <summary>
        /// Defines the StringValue
        /// </summary>
        public string StringValue;

        /// <summary>
        /// Defines the DateTimeValue
        /// </summary>
        public DateTime? DateTimeValue;

        /// <summary>
        /// Defines the LongValue
        /// </summary>
        public long? LongValue;

        /// <summary>
        /// Defines the BoolValue
        /// </summary>
        public bool? BoolValue;

        #endregion Fields
    }

    /// <summary>
    /// Defines the <see cref="ServiceOption" />
    /// </summary>
    public class ServiceOption
    {
        #region Fields

        /// <summary>
        /// Defines the Id
        /// </summary>
        public string Id;

        /// <summary>
        /// Defines the Name
        /// </summary>
        public string Name;

        /// <summary>
        /// Defines the Syntax
        /// </summary>
        public ServiceOptionSyntax Syntax;

        /// <summary>
        /// Defines the Service
        /// </summary>
        public string Service;

        /// <summary>
        /// Defines the ViolationNotes
        /// </summary>
        public string ViolationNotes;

        /// <summary>
        /// Defines the NotCollectedNotes
        /// </summary>
        public string NotCollectedNotes;

        /// <summary>
        /// Defines the NewlyAssignedNotes
        /// </summary>
        public string NewlyAssignedNotes;

        /// <summary>
        /// Defines the Disabled
        /// </summary>
        public bool Disabled;

        /// <summary>
        /// Defines the Tiers
        /// </summary>
        public SortedList<int, Tier> Tiers;

        /// <summary>
        /// Defines the ServicePlans
        /// </summary>
        internal HashSet<string> ServicePlans;

        /// <summary>
        /// Defines the Licenses
        /// </summary>
        internal HashSet<string> Licenses;

        #endregion Fields
    }

    /// <summary>
    /// Defines the <see cref="ServiceOptionTier" />
    /// </summary>
    public sealed class ServiceOptionTier
    {
        #region Fields

        /// <summary>
        /// Defines the ServiceOption
        /// </summary>
        public ServiceOption ServiceOption;

        /// <summary>
        /// Defines the Tier
        /// </summary>
        public Tier Tier;

        #endregion Fields
    }

    /// <summary>
    /// Defines the <see cref="LicenseObject" />
    /// </summary>
    public abstract class LicenseObject
    {
        #region Fields

        /// <summary>
        /// Defines the Id
        /// </summary>
        public string Id;

        /// <summary>
        /// Defines the SkuId
        /// </summary>
        public Guid SkuId;

        /// <summary>
        /// Defines the DisplayName
        /// </summary>
        public string DisplayName;

        /// <summary>
        /// Defines the AppliesTo
        /// </summary>
        public string AppliesTo;

        /// <summary>
        /// Defines the ShortName
        /// </summary>
        public string ShortName;

        #endregion Fields
    }

    /// <summary>
    /// Defines the <see cref="ServicePlan" />
    /// </summary>
    public sealed class ServicePlan : LicenseObject
    {
        #region Fields

        /// <summary>
        /// Defines the ServiceOptions
        /// </summary>
        public Dictionary<string, ServiceOptionTier> ServiceOptions;

        #endregion Fields
    }

    /// <summary>
    /// Defines the <see cref="License" />
    /// </summary>
    public sealed class License : LicenseObject
    {
        #region Fields

        /// <summary>
        /// Defines the ServicePlans
        /// </summary>
        public Dictionary<string, ServicePlan> ServicePlans;

        /// <summary>
        /// Defines the ServiceOptions
        /// </summary>
        public Dictionary<string, ServiceOptionTier> ServiceOptions;

        #endregion Fields
    }
}
