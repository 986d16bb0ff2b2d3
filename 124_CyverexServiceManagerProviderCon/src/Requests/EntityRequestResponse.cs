/*
 * Base for responses that return one entity, letting processors report which properties failed,
 * succeeded or were only partly applied. Each report method merges names into its own set.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

using System.Collections.Generic;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public abstract class EntityRequestResponse : Response
    {
        public GraphObject Item { get; set; }
        public IEnumerable<string> FailedProps { get; private set; }
        public IEnumerable<string> PartialProps { get; private set; }
        public IEnumerable<string> SucceedProps { get; private set; }

        public void ReportFailedProps(params string[] propNames)
        {
            // Null or empty input is ignored, so a set is created only on the first real report,
            // and each property stays null until then; readers must allow for null.
            if (propNames == null || propNames.Length == 0)
            {
                return;
            }

            // Merging into a HashSet drops duplicates: reporting "name" twice leaves one entry,
            // and matching is case-sensitive.
            if (FailedProps == null)
            {
                FailedProps = new HashSet<string>();
            }
            (FailedProps as HashSet<string>).UnionWith(propNames);
        }
        public void ReportPartialProps(params string[] propNames)
        {
            if (propNames == null || propNames.Length == 0)
            {
                return;
            }

            if (PartialProps == null)
            {
                PartialProps = new HashSet<string>();
            }
            (PartialProps as HashSet<string>).UnionWith(propNames);
        }

        public void ReportSuccededProps(params string[] propNames)
        {
            if (propNames == null || propNames.Length == 0)
            {
                return;
            }

            if (SucceedProps == null)
            {
                SucceedProps = new HashSet<string>();
            }
            (SucceedProps as HashSet<string>).UnionWith(propNames);
        }
    }
}
