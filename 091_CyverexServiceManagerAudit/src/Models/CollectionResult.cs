/*
 * Summarizes one source's collection run: event count, skip flag, warnings and error. The run
 * counts as failed exactly when Error is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Audit.Models
{
    public class CollectionResult
    {
        public List<Exception> Warnings = new List<Exception>();

        public string SourceName { get; set; }
        public int EventCount { get; set; }
        public bool IsFailed { get { return Error != null; } }
        public bool HasWarnings => Warnings?.Any() == true;
        public bool Skipped { get; set; }
        public Exception Error { get; set; }
    }
}
