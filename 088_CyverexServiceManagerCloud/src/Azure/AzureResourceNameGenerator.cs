namespace Cyverex.ServiceManager.Cloud.Azure
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Generates a resource group name based on the current time.
    /// </summary>
    /// <seealso cref="IAzureResourceNameGenerator" />
    internal class AzureResourceNameGenerator : IAzureResourceNameGenerator
    {
        private readonly log4net.ILog logger;
        private readonly HashSet<string> generatedGroupNames;
        /// <summary>
        /// MaxValue means no rollover can fire before the first name is produced; the rollover
        /// check also requires a non-empty set.
        /// </summary>
        private DateTime lastGroupNameGeneration = DateTime.MaxValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureResourceNameGenerator"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public AzureResourceNameGenerator(log4net.ILog logger)
        {
            this.logger = logger;
            // Case-insensitive, so names differing only in letter case count as duplicates.
            this.generatedGroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Generates the resource group name.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <returns>
        /// A resource group name.
        /// </returns>
        public string GenerateResourceGroupName(string prefix)
        {
            string PrepareName(DateTime currentTime, string suffix)
            {
                // The prefix is cut so the name without suffix stays at most 37 + 11 characters; a
                // two-digit suffix takes 2 from the prefix budget, so total length is the same
                // with or without it.
                int remainigLength = suffix == null ? 37 : 37 - suffix.Length;
                string basePrefix = prefix.Length <= (remainigLength) ? prefix : prefix.Substring(0, (remainigLength));
                basePrefix = basePrefix.EndsWith('-') ? basePrefix : basePrefix + "-";
                // Example: prefix "rg" at 14:05 UTC on 3 March 2024 gives "rg-2403031405", and the
                // first collision gives "rg-240303140501".
                return $"{basePrefix}{currentTime.Year % 100:D2}{currentTime.Month:D2}{currentTime.Day:D2}{currentTime.Hour:D2}{currentTime.Minute:D2}{suffix}";
            }

            // The set and the timestamp are read and written together, so concurrent callers
            // cannot receive the same name.
            lock (this.generatedGroupNames)
            {
                DateTime currentTime = DateTime.UtcNow;

                // Rollover if last generation was more than three minutes ago
                if (this.generatedGroupNames.Any() && currentTime - TimeSpan.FromMinutes(3) > this.lastGroupNameGeneration)
                {
                    this.generatedGroupNames.Clear();
                }

                var result = PrepareName(currentTime, null);

                if (this.generatedGroupNames.Contains(result))
                {
                    // Suffixes run 01 to 98; if all are taken, the loop ends with the "98" name,
                    // which is already in the set and is returned again.
                    for (int ix = 1; ix < 99; ix++)
                    {
                        result = PrepareName(currentTime, $"{ix:D2}"); // Format as two digits
                        if (!this.generatedGroupNames.Contains(result))
                        {
                            break;
                        }
                    }
                }

                this.generatedGroupNames.Add(result);
                this.lastGroupNameGeneration = currentTime;
                return result;
            }
        }
    }
}
