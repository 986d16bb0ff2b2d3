/*
 * Wraps the failures of one batch into a single server error. The message joins the distinct inner
 * messages, one per line. The original exceptions stay available for callers to inspect.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Exceptions
{
    public class BatchFailedException : ServerErrorException
    {
        /// <summary>
        /// Identical inner messages appear only once in the text, but every exception, duplicates
        /// included, is kept in NestedExceptions in its original order.
        /// </summary>
        public BatchFailedException(string path, Exception[] exceptions)
            : base(string.Format(Errors.Provider_BatchFailed, path,
                string.Join("\r\n", exceptions.Select(item => item.Message).Distinct())))
        {
            NestedExceptions = exceptions;
        }
        public BatchFailedException(Exception[] exceptions)
            : base(string.Format(Errors.Provider_BatchFailedNoPath,
                string.Join("\r\n", exceptions.Select(item => item.Message).Distinct())))
        {
            NestedExceptions = exceptions;
        }

        public Exception[] NestedExceptions { get; private set; }
    }
}
