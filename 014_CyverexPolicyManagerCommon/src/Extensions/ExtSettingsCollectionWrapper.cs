/*
 * Indexes a sequence of settings by Id in a case-insensitive dictionary so that they can be looked
 * up by name. Both lookups return null for an unknown Id rather than throwing; only a null key
 * throws.
 */
using System;
using System.Collections.Generic;
using Cyverex.PolicyManager.Common.Model;

namespace Cyverex.PolicyManager.Common.Extensions
{
    public sealed class ExtSettingsCollectionWrapper
    {
        /// <summary>
        /// Ordinal ignore-case matching means "Office365_CertBlob" and "office365_certblob" reach
        /// the same entry.
        /// </summary>
        private readonly Dictionary<string, ExtSetVal> values = new Dictionary<string, ExtSetVal>(StringComparer.OrdinalIgnoreCase);

        public ExtSettingsCollectionWrapper(IEnumerable<ExtSetVal> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }

            foreach (var val in values)
            {
                // Assigning through the indexer instead of calling Add means a repeated Id
                // replaces the earlier setting rather than throwing, so the last one wins.
                this.values[val.Id] = val;
            }
        }

        public ExtSetVal this[string id]
        {
            get
            {
                if (id == null)
                {
                    throw new ArgumentNullException(nameof(id));
                }

                // A missing id gives null, as GetValue does.
                if (!values.TryGetValue(id, out ExtSetVal result))
                {
                    return null;
                }

                return result;
            }
        }


        public string GetValue(string name)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            // On a miss, TryGetValue leaves val null, so a missing setting and a setting whose Val
            // is null both give null.
            values.TryGetValue(name, out ExtSetVal val);
            return val?.Val;
        }
    }
}
