/*
 * Models JSON blobs as dictionaries of short keys. Typed properties read and write those keys
 * instead of separate fields. JsonBlob keeps every JSON property in one extension-data dictionary.
 * JsonBlobStore adds an "_id" entry. LoModel and its nested bundle, service-option and activity
 * items each map names to keys such as "state" or "recLic". LoObjectInfo reads several of the keys
 * LoModel writes ("err", "recCs", "recScr", "curCost", "excl", "state", "recLic"), addressing each
 * through "Model" and a key. Getters go through the GetString, GetLong, GetDouble and GetArray
 * helpers, so what a missing or mistyped key yields is decided there.
 */
using System;
using System.Collections.Generic;
using Cyverex.PolicyManager.DB.ServiceAdoption;
using Newtonsoft.Json;

namespace Cyverex.PolicyManager.Model
{
    // This file contains a set of models as received from a json blob attribute.

    // A convenience class providing a Data variable(a Dictionary).
    public class JsonBlob
    {
        /// <summary>
        /// With JsonExtensionData, Newtonsoft puts every JSON property that has no matching member
        /// into Data and writes Data's entries back out as top-level properties. The blob
        /// round-trips through this dictionary alone. The initial dictionary ignores key case, so
        /// "svcOpt" and "SVCOPT" name the same entry.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
    }

    // A json blob stored and maintained in a database.
    public class JsonBlobStore : JsonBlob
    {
        /// <summary>
        /// JsonIgnore keeps the typed property from being serialized as a member of its own. Its
        /// value is still written once, through Data under its short key, because the setter stores
        /// it there.
        /// </summary>
        [JsonIgnore]
        public string Id
        {
            get => this.GetString(IdName);
            set => Data[IdName] = value;
        }
        /// <summary>
        /// The key under which the store identifier lives inside Data; both the getter and the
        /// setter use it.
        /// </summary>
        private const string IdName = "_id";
    }

    /* A decoded "bundle" item. Service option configuraiton used for optimization selected by the user
     * becomes an item in a bundle.
     */
    public sealed class LoBundleItem : JsonBlob
    {
        [JsonIgnore]
        public string ServiceOption
        {
            get => this.GetString("svcOpt");
            set => Data["svcOpt"] = value;
        }

        [JsonIgnore]
        public bool Consideration
        {
            // The "== true" turns both an absent value and false into false, so only a stored true
            // gives true.
            get => this.GetNullBool("cons") == true;
            set => Data["cons"] = value;
        }

    }

    // A decoded 'lo' attribute.
    internal sealed class LoModel : JsonBlobStore
    {
        [JsonIgnore]
        public long Inactive
        {
            get => this.GetLong("inactve");
            set => Data["inactve"] = value;
        }

        [JsonIgnore]
        public long State
        {
            get => this.GetLong("state");
            set => Data["state"] = value;
        }

        [JsonIgnore]
        public long Excluded
        {
            get => this.GetLong("excl");
            set => Data["excl"] = value;
        }

        [JsonIgnore]
        public long TrialModeUser
        {
            get => this.GetLong("trial");
            set => Data["trial"] = value;
        }

        [JsonIgnore]
        public string CurrencyFormat
        {
            get => this.GetString("currFmt");
            set => Data["currFmt"] = value;
        }

        [JsonIgnore]
        public string[] SourceLicenses
        {
            get => this.GetArray<string>("srcLic");
            set => Data["srcLic"] = value;
        }

        [JsonIgnore]
        public AssignedLicense[] AssignedLicenses
        {
            get => this.GetAssignedLicenseArray("asgnLic");
            // A null or empty array stores null under "asgnLic", not an empty array. Otherwise
            // each element is converted with ToSerializedValue before storing. The getter reads
            // back through GetAssignedLicenseArray instead of GetArray.
            set => Data["asgnLic"] = (value == null || value.Length == 0) ? null : Array.ConvertAll(value, (a) => a.ToSerializedValue());
        }

        [JsonIgnore]
        public double CurrentCost
        {
            get => this.GetDouble("curCost");
            set => Data["curCost"] = value;
        }

        [JsonIgnore]
        public double MinRecommendedScore
        {
            get => this.GetDouble("minScr");
            set => Data["minScr"] = value;
        }

        [JsonIgnore]
        public double WarnRecommendedScore
        {
            get => this.GetDouble("wrnScr");
            set => Data["wrnScr"] = value;
        }

        [JsonIgnore]
        public LoServiceOption[] CurrentServiceOptions
        {
            get => this.GetArray<LoServiceOption>("curSvcOpts");
            set => Data["curSvcOpts"] = value;
        }

        [JsonIgnore]
        public string RecommenedBundle
        {
            get => this.GetString("recBndl");
            set => Data["recBndl"] = value;
        }

        [JsonIgnore]
        public double RecommenedCostSaving
        {
            get => this.GetDouble("recCs");
            set => Data["recCs"] = value;
        }

        [JsonIgnore]
        public double RecommenedScore
        {
            get => this.GetDouble("recScr");
            set => Data["recScr"] = value;
        }

        [JsonIgnore]
        public string[] RecommenedLicenses
        {
            get => this.GetArray<string>("recLic");
            set => Data["recLic"] = value;
        }

        [JsonIgnore]
        public LoBundle[] Bundles
        {
            get => this.GetArray<LoBundle>("bndls");
            set => Data["bndls"] = value;
        }

        [JsonIgnore]
        public LoUserActivityItem[] UserActivity
        {
            get => this.GetArray<LoUserActivityItem>("usrAct");
            set => Data["usrAct"] = value;
        }

        [JsonIgnore]
        public string Error
        {
            get => this.GetString("err");
            set => Data["err"] = value;
        }

    }

    // Decoded general level of adoption user information.
    public class LoObjectInfo : SaAdObjectInfo
    {
        /// <summary>
        /// These read-only properties read from the entry addressed as "Model", using the same
        /// short keys LoModel writes. No setters exist here.
        /// </summary>
        [JsonIgnore]
        public string Error => this.GetString("Model", "err");

        [JsonIgnore]
        public double CS => this.GetDouble("Model", "recCs");

        [JsonIgnore]
        public double Sc => this.GetDouble("Model", "recScr");

        [JsonIgnore]
        public double CurrentCost => this.GetDouble("Model", "curCost");

        [JsonIgnore]
        public long S
        {
            get
            {
                // An "excl" value of exactly 1 overrides the stored state. For example, excl 1
                // with state 0 gives 4, while excl 0 with state 3 gives 3.
                if (this.GetLong("Model", "excl") == 1)
                    return 4;
                return this.GetLong("Model", "state");
            }
        }

        [JsonIgnore]
        public string ROpt
        {
            get
            {
                // If currently in negative state(Blocked or None).
                long s = this.GetLong("Model", "state");
                // The bit test catches any state with bit 128 set, not only 128 itself. For
                // example, state 130 gives 130 & 128 = 128 and returns null, while state 1 gives 0
                // and goes on.
                if (s == 2 || ((s & 128) != 0))
                    return null;
                // With a recommended license array such as ["a","b"], the result is "a,b". An
                // empty array gives "". Only when the array itself is null does the result fall
                // through to "*".
                string[] recL = this.GetArray<string>("Model", "recLic");
                // Push/Assignment
                if (recL != null)
                    return string.Join(",", recL);
                // Keep.
                return "*";
            }
        }
    }

    /* One of the many possible bundles. Bundle is a set of options configured on existing licensed services.
     * For example, all EMS P1 is a bundle representing a ALL EMS P1 configuration.
     */
    public sealed class LoBundle : JsonBlob
    {
        /// <summary>
        /// A bundle ID. Matches the one returned by the cloud call.
        /// </summary>
        [JsonIgnore]
        public string Id
        {
            get => this.GetString("id");
            set => Data["id"] = value;
        }

        [JsonIgnore]
        public double Score
        {
            get => this.GetDouble("score");
            set => Data["score"] = value;
        }

        [JsonIgnore]
        public string[] Licenses
        {
            get => this.GetArray<string>("lics");
            set => Data["lics"] = value;
        }

        [JsonIgnore]
        public double Cost
        {
            get => this.GetDouble("cost");
            set => Data["cost"] = value;
        }

        [JsonIgnore]
        public LoBundleItem[] Items
        {
            get => this.GetArray<LoBundleItem>("items");
            set => Data["items"] = value;
        }
    }

    // A decoded 'svOpts-level' attribute for a service licensing options.
    public sealed class LoServiceOption : JsonBlob
    {
        /// <summary>
        /// Service licensing option ID. Matches the one returned by the cloud call.
        /// </summary>
        [JsonIgnore]
        public string Id
        {
            get => this.GetString("id");
            set => Data["id"] = value;
        }

        [JsonIgnore]
        public string Severity
        {
            get => this.GetString("svrt");
            set => Data["svrt"] = value;
        }

        [JsonIgnore]
        public double Multiplier
        {
            get => this.GetDouble("mult");
            set => Data["mult"] = value;
        }

        [JsonIgnore]
        public long? Status
        {
            // Assigning null stores a null value under "st" and keeps the key, rather than
            // removing it. Reads go through GetNullLong, so the absence of a value can be told
            // apart from 0.
            get => this.GetNullLong("st");
            set => Data["st"] = value;
        }

        [JsonIgnore]
        public string StringValue
        {
            get => this.GetString("str");
            set => Data["str"] = value;
        }

        [JsonIgnore]
        public long? LongValue
        {
            get => this.GetNullLong("long");
            set => Data["long"] = value;
        }

        [JsonIgnore]
        public bool? BoolValue
        {
            get => this.GetNullBool("bool");
            set => Data["bool"] = value;
        }
    }

    /// <summary>
    /// One user-activity entry, held in LoModel's "usrAct" array. It carries an id, a threshold, an
    /// optional day count and timestamp, and a collected flag.
    /// </summary>
    public sealed class LoUserActivityItem : JsonBlob
    {
        [JsonIgnore]
        public string Id
        {
            get => this.GetString("id");
            set => Data["id"] = value;
        }

        [JsonIgnore]
        public long Threshold
        {
            get => this.GetLong("threshold");
            set => Data["threshold"] = value;
        }

        [JsonIgnore]
        public long? DaysAgo
        {
            get => this.GetNullLong("ago");
            set => Data["ago"] = value;
        }

        [JsonIgnore]
        public DateTime? Timestamp
        {
            get => this.GetNullDateTime("ts");
            set => Data["ts"] = value;
        }

        [JsonIgnore]
        public bool Collected
        {
            // As with Consideration, only a stored true counts as collected; a missing or false
            // "col" reads as false.
            get => this.GetNullBool("col") == true;
            set => Data["col"] = value;
        }
    }   // LoUserActivityItem.
}
