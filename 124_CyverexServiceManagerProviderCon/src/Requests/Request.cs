using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Service.Contracts;
using Microsoft.OData.Edm;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Request
    /// </summary>
    public abstract class Request
    {
        /// <summary>
        /// Null until SetHandlerId is called; IsHandled and IsHandledBy both read this field.
        /// </summary>
        private Guid? handlerId;
        /// <summary>
        /// Created on the first SetPolicyData call, so a request that never stores policy data
        /// carries no dictionary.
        /// </summary>
        private Dictionary<Guid, dynamic?>? policyData;
        /// <summary>
        /// Created on the first DisablePolicy call; while null, IsPolicyDisabled returns false for
        /// every id.
        /// </summary>
        private HashSet<Guid>? disabledPolicies;

        /// <summary>
        /// Request type
        /// </summary>
        public abstract RequestType Type { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Request"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public Request(IRequestPath path)
        {
            Path = path;
            // Every instance gets a fresh id, even when several requests share the same path.
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// Id
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// Gets the type of the target.
        /// </summary>
        public virtual TargetType TargetType => Path.TargetType;

        /// <summary>
        /// Gets a value indicating whether this instance is multi target.
        /// </summary>
        public virtual bool IsMultiTarget => Path.IsMultiTarget;

        /// <summary>
        /// Gets the type of the entity.
        /// </summary>
        public IEdmEntityType? EntityType => Path.EntityType;

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public IRequestPath? Path { get; set; }

        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        public Response? Response { get; protected set; }

        /// <summary>
        /// Gets or sets the context.
        /// </summary>
        public RequestContext? Context { get; set; }

        /// <summary>
        /// Execution flow
        /// </summary>
        public ExecutionFlow Flow { get; set; }

        /// <summary>
        /// Get/Set parent request
        /// </summary>
        public Request? ParentRequest { get; set; }

        /// <summary>
        /// Action messages
        /// </summary>
        public IActionMessages? ActionMessages => Context?.ExecutionContext?.Messages;

        /// <summary>
        /// The cancellation token.
        /// </summary>
        public CancellationToken CancellationToken => Context?.ExecutionContext?.CancellationToken ?? new();

        /// <summary>
        /// Keep arbitrary data in request
        /// </summary>
        /// <param name="id">Key reference, usually policy id</param>
        /// <param name="data">Data</param>
        public void SetPolicyData(Guid id, dynamic? data)
        {
            // Storing under an id that already has a value replaces that value; null is stored as
            // an entry, not as a removal.
            policyData ??= new Dictionary<Guid, dynamic?>();
            policyData[id] = data;
        }

        /// <summary>
        /// Gets the policy data.
        /// </summary>
        /// <param name="id">Key reference, usually policy id</param>
        /// <returns>
        /// The value associated with that id
        /// </returns>
        public dynamic? GetPolicyData(Guid id)
        {
            // No data was ever stored, so every id reads as null.
            if (policyData is null)
                return null;
            
            // A missing id leaves result at its default, so an absent key and a stored null both
            // return null.
            policyData.TryGetValue(id, out var result);
            return result;
        }

        /// <summary>
        /// Copies the policy data to given target.
        /// </summary>
        /// <param name="target">The target.</param>
        public void CopyPolicyData(Request target)
        {
            // The target gets this same dictionary instance, not a copy, so later SetPolicyData on
            // either request is seen by both. If this request holds none, the target's own data is
            // dropped and becomes null.
            target.policyData = policyData;
        }

        /// <summary>
        /// Disable policy with this <paramref name="id"/>
        /// </summary>
        /// <param name="id">The policy identifier.</param>
        public void DisablePolicy(Guid id)
        {
            // Disabling the same id twice keeps a single entry in the set.
            disabledPolicies ??= new HashSet<Guid>();
            disabledPolicies.Add(id);
        }

        /// <summary>
        /// Policy with id is disabled?
        /// </summary>
        /// <param name="id">The policy identifier.</param>
        public bool IsPolicyDisabled(Guid id) => 
            disabledPolicies is not null && disabledPolicies.Contains(id);

        /// <summary>
        /// Is already being handled by some handler (hooked)?
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is handled; otherwise, <c>false</c>.
        /// </value>
        public bool IsHandled => handlerId is not null;

        /// <summary>
        /// Is already being handled by this handler (hooked)?
        /// </summary>
        /// <param name="handlerId">Handler identifier.</param>
        public bool IsHandledBy(Guid handlerId) => 
            this.handlerId != null && this.handlerId == handlerId;

        /// <summary>
        /// Sets the handler identifier.
        /// </summary>
        /// <param name="handlerId">The handler identifier.</param>
        public void SetHandlerId(Guid handlerId) => this.handlerId = handlerId;

        /// <summary>
        /// Is the external request
        /// </summary>
        public bool IsExternal => Flow == ExecutionFlow.External || (Context?.Source.HasFlag(RequestSource.External) == true);

        /// <summary>
        /// Gets the response.
        /// </summary>
        public T? GetResponse<T>() where T : Response =>
            Response as T;

        /// <summary>
        /// Wraps message and adds to the response
        /// </summary>
        public void AddMessage(ResponseMessage message) => Response?.AddMessage(message);
    }

    /// <summary>
    /// Execution result container
    /// </summary>
    public class RequestExecutionResult<T> where T : Response
    {
        /// <summary>
        /// Final response
        /// </summary>
        public T? Response { get; set; }

        /// <summary>
        /// Any error/exception during the execution
        /// </summary>
        public Exception? Failure { get; set; }

        /// <summary>
        /// Is failed
        /// </summary>
        public bool IsFailed => Failure != null;
    }
}
