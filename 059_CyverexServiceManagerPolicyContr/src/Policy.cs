/*
 * Base class for policies that hook into request handling, with an awaitable pre and post hook per
 * request kind, each defaulting to a completed task that does nothing. At construction it records
 * the id, type, critical flag and a display name taken from the runtime class. It then uses
 * reflection to find which hooks the subclass really overrides and caches them in two sets.
 * IsPreCallImplemented and IsPostCallImplemented answer from those sets, which lets a caller tell
 * a real override from the default. IsCriticalPostFailure lets a subclass judge each post-hook
 * error on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using EnsureThat;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    public abstract class Policy
    {
        protected readonly ILog logger;

        /// <summary>
        /// Shorthand constructor that marks the policy as not critical.
        /// </summary>
        public Policy(ILog logger, PolicyType type, Guid policyId) : this(logger, type, policyId, false)
        {
        }

        public Policy(ILog logger, PolicyType type, Guid policyId, bool critical)
        {
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.logger = logger;

            this.Id = policyId;
            this.PolicyType = type;
            this.Critical = critical;
            // GetType returns the concrete subclass even inside this base constructor, so the name
            // comes from the derived class.
            this.Name = DisplayNameHelper.Beautify(GetType().Name);

            // Every RequestType except Unknown is checked twice, once for its pre hook and once
            // for its post hook; the two sets are filled only here and are not changed afterwards.
            foreach (var value in Enum.GetValues<RequestType>().Where(n => n != RequestType.Unknown))
            {
                if (this.IsImplemented(value, true))
                {
                    this.implementedPreCalls.Add(value);
                }
                if (this.IsImplemented(value, false))
                {
                    this.implementedPostCalls.Add(value);
                }
            }
        }

        public Guid Id { get; }

        public string Name { get; }

        public PolicyType PolicyType { get; }

        public bool Critical { get; }

        /// <summary>
        /// Request kinds whose pre hook the subclass overrides; a subclass overriding only
        /// PreCreateAsync leaves this as {Create} and the post set empty.
        /// </summary>
        private readonly HashSet<RequestType> implementedPreCalls = new();

        private readonly HashSet<RequestType> implementedPostCalls = new();

        public bool IsPreCallImplemented(RequestType type)
        {
            return this.implementedPreCalls.Contains(type);
        }

        public bool IsPostCallImplemented(RequestType type)
        {
            return this.implementedPostCalls.Contains(type);
        }

        public virtual Task PreCreateAsync(CreateRequest request) => Task.CompletedTask;

        public virtual Task PostCreateAsync(CreateRequest request) => Task.CompletedTask;

        public virtual Task PreGetAsync(GetObjectRequest request) => Task.CompletedTask;

        public virtual Task PostGetAsync(GetObjectRequest request) => Task.CompletedTask;

        public virtual Task PreModifyAsync(ModifyRequest request) => Task.CompletedTask;

        public virtual Task PostModifyAsync(ModifyRequest request) => Task.CompletedTask;

        public virtual Task PreSearchAsync(SearchRequest request) => Task.CompletedTask;

        public virtual Task PreDeleteAsync(DeleteRequest request) => Task.CompletedTask;

        public virtual Task PostDeleteAsync(DeleteRequest request) => Task.CompletedTask;

        public virtual Task PostSearchAsync(SearchRequest request) => Task.CompletedTask;

        public virtual Task PreExecuteAsync(ActionRequest request) => Task.CompletedTask;

        public virtual Task PostExecuteAsync(ActionRequest request) => Task.CompletedTask;

        public virtual Task PreBatchAsync(BatchRequest request) => Task.CompletedTask;

        public virtual Task PostBatchAsync(BatchRequest request) => Task.CompletedTask;

        public virtual Task PreCountAsync(CountRequest request) => Task.CompletedTask;

        public virtual Task PostCountAsync(CountRequest request) => Task.CompletedTask;

        public virtual Task PreGetStreamAsync(GetEntityStreamRequest request) => Task.CompletedTask;

        public virtual Task PostGetStreamAsync(GetEntityStreamRequest request) => Task.CompletedTask;

        /// <summary>
        /// The default ignores the request and exception and returns the Critical flag given to the
        /// constructor; override it to judge individual failures.
        /// </summary>
        public virtual bool IsCriticalPostFailure(Request request, Exception ex) => Critical;

        /// <summary>
        /// Maps the request kind to the hook name, then looks for a public virtual method of that
        /// name declared below Policy that takes exactly one Request-derived parameter.
        /// </summary>
        private bool IsImplemented(RequestType type, bool preCall)
        {
            // Unknown and any unlisted value give null, which no method name equals, so the result
            // is false.
            string methodName = type switch
            {
                RequestType.Unknown => null,
                RequestType.Get => preCall ? nameof(this.PreGetAsync) : nameof(this.PostGetAsync),
                RequestType.Search => preCall ? nameof(this.PreSearchAsync) : nameof(this.PostSearchAsync),
                RequestType.Create => preCall ? nameof(this.PreCreateAsync) : nameof(this.PostCreateAsync),
                RequestType.Modify => preCall ? nameof(this.PreModifyAsync) : nameof(this.PostModifyAsync),
                RequestType.Delete => preCall ? nameof(this.PreDeleteAsync) : nameof(this.PostDeleteAsync),
                RequestType.Execute => preCall ? nameof(this.PreExecuteAsync) : nameof(this.PostExecuteAsync),
                RequestType.Batch => preCall ? nameof(this.PreBatchAsync) : nameof(this.PostBatchAsync),
                RequestType.Count => preCall ? nameof(this.PreCountAsync) : nameof(this.PostCountAsync),
                RequestType.Stream => preCall ? nameof(this.PreGetStreamAsync) : nameof(this.PostGetStreamAsync),
                _ => null,
            };

            var baseType = typeof(Policy);

            // GetMethods on the runtime type yields the most-derived override, whose DeclaringType
            // is the overriding class, so an override in an intermediate base such as
            // ReadOnlyAnnotationsPolicyBase counts for its subclasses too; untouched defaults are
            // declared by Policy and drop out.
            var methods = GetType().GetMethods().Where(n =>
                n.DeclaringType != baseType && n.Name == methodName && n.Attributes.HasFlag(MethodAttributes.Public | MethodAttributes.Virtual)
            ).ToList();

            // The parameter check keeps a same-named method with other parameters from being taken
            // as the hook.
            return methods.Any(n => n.GetParameters().Length == 1 && n.GetParameters().All(p => typeof(Request).IsAssignableFrom(p.ParameterType)));
        }
    }
}
