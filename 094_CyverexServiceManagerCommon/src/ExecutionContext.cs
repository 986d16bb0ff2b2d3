/*
 * Holds a context's name, id, creation time and external flag together with one cancellation token
 * linked to every supplied token. AddToken rebuilds that linked source, and Dispose runs the
 * cleanup callback, then releases it, after which IsDeallocated is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cyverex.ServiceManager.Common.Contracts;

namespace Cyverex.ServiceManager.Common
{
    public class ExecutionContext : IExecutionContext, IDisposable
    {
        private List<CancellationToken> cancellationTokens;
        private CancellationTokenSource linkedSource;
        private readonly Action cleanup;

        public ExecutionContext(string id, string name, bool external, Action cleanup, params CancellationToken[] cancellationTokens)
        {
            this.Name = name;
            this.Id = id;
            this.Created = DateTime.UtcNow;
            this.IsExternal = external;
            this.cleanup = cleanup;
            // Default tokens are dropped, so an omitted optional token adds nothing to TokenCount.
            this.cancellationTokens = new List<CancellationToken>(cancellationTokens.Where(t => t != default));
            this.linkedSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationTokens.ToArray());
        }

        public DateTime Created { get; }

        public string Name { get; }

        public string Id { get; }

        public bool IsExternal { get; }

        public bool IsDeallocated
        {
            get => this.linkedSource == null;
        }

        public CancellationToken CancellationToken
        {
            get
            {
                _ = this.IsDeallocated;
                // After Dispose the source is null, so this yields CancellationToken.None, which
                // never cancels.
                return this.linkedSource?.Token ?? CancellationToken.None;
            }
        }

        public int TokenCount
        {
            get => this.cancellationTokens.Count;
        }

        public int CanceledTokenNumber
        {
            // Returns -1 when no token is cancelled; with tokens [stopping, request] and only
            // request cancelled it gives 1.
            get => this.cancellationTokens.FindIndex(f => f.IsCancellationRequested);
        }

        public void AddToken(CancellationToken cancellationToken)
        {
            // The replacement linked source is built before the old one is disposed, so
            // linkedSource never refers to a disposed source.
            this.cancellationTokens = new List<CancellationToken>(this.cancellationTokens) { cancellationToken };
            var linked = this.linkedSource;
            this.linkedSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationTokens.ToArray());
            linked?.Dispose();
        }

        public void ThrowIfCancelled()
        {
            this.CancellationToken.ThrowIfCancellationRequested();
        }

        public void Dispose()
        {
            // For contexts built by ExecutionContextService, this callback clears the calling
            // flow's current context.
            this.cleanup();
            this.linkedSource?.Dispose();
            this.linkedSource = null;
        }
    }
}
