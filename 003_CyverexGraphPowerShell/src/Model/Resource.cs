/*
 * Base model for resources, with the directory, user, time-zone, working-hours and session types
 * built on it. Resource owns the PropertyCollection that all typed properties read and write. It
 * also holds the context and endpoint that link the object to a loaded schema. Calls driven by the
 * schema need that link: GetMethods and GetDefinedMethods need a CGraphType and a schema from the
 * context. InvokeMethod additionally needs an endpoint and a connected context before it hands off
 * to CmdletHelper.InvokeMethod.
 */
using System.Management.Automation.Runspaces;

using Cyverex.Graph.PowerShell.Cmdlets;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.Common;

using System;
using Cyverex.Graph.PowerShell.Model.Schema;
using System.Collections;
using System.Collections.Generic;
using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.PowerShell.Misc;

namespace Cyverex.Graph.PowerShell.Model
{
    // microsoft.graph.entity
    public class Resource
    {
        /// <summary>
        /// Created with each instance and never replaced, so CGraphProperties always returns the
        /// same bag.
        /// </summary>
        private readonly PropertyCollection _properties = new PropertyCollection();

        public Resource() { }

        public PropertyCollection CGraphProperties => _properties;

        internal string CGraphType
        {
            // The type name is kept in the bag under CGraphType, so it appears among
            // CGraphProperties.Keys like any data property.
            get { return CGraphProperties.Get<string>("CGraphType"); }
            set { CGraphProperties.Set("CGraphType", value); }
        }

        /// <summary>
        /// Null when Endpoint or CGraphContext is unset, or when the context has no schema for the
        /// endpoint.
        /// </summary>
        internal ODataSchema Schema => Endpoint != null ? CGraphContext?.GetSchema(Endpoint)?.ODataSchema : null;

        internal CGraphContext CGraphContext { get; set; }

        internal Uri Endpoint { get; set; }

        /// <summary>
        /// Both GetMethods and GetDefinedMethods need CGraphType and a schema for Endpoint, and
        /// fail with the method-invocation error and code 500 otherwise. They differ only in the
        /// last argument passed to ODataSchemaUtils.GetMethods: false here and true in
        /// GetDefinedMethods.
        /// </summary>
        public Schema.ODataMethod[] GetMethods()
        {
            if (CGraphType == null)
            {
                throw new CGraphCmdletException(Strings.MethodInvocationIsNotAllowedError, 500);
            }

            var cgraphSchema = CGraphContext?.GetSchema(Endpoint);
            if (cgraphSchema == null)
            {
                throw new CGraphCmdletException(Strings.MethodInvocationIsNotAllowedError, 500);
            }

            return ODataSchemaUtils.GetMethods(cgraphSchema, CGraphType, false);
        }

        public Schema.ODataMethod[] GetDefinedMethods()
        {
            if (CGraphType == null)
            {
                throw new CGraphCmdletException(Strings.MethodInvocationIsNotAllowedError, 500);
            }

            var cgraphSchema = CGraphContext?.GetSchema(Endpoint);
            if (cgraphSchema == null)
            {
                throw new CGraphCmdletException(Strings.MethodInvocationIsNotAllowedError, 500);
            }

            return ODataSchemaUtils.GetMethods(cgraphSchema, CGraphType, true);
        }

        public object InvokeMethod(string method, Hashtable parameters)
        {
            ExceptionHelper.CheckArgumentNotNull(method, nameof(method));
            ExceptionHelper.CheckArgumentIsFalse(method == string.Empty, nameof(method));

            // Endpoint is checked first because the schema lookup below is keyed by it.
            if (Endpoint == null)
            {
                throw new CGraphCmdletException(Strings.MethodInvocationIsNotAllowedError, 500);
            }

            if (CGraphContext?.GetSchema(Endpoint) == null)
            {
                throw new CGraphCmdletException(Strings.MethodInvocationIsNotAllowedError, 500);
            }

            // Reached only with a non-null context, since a null one has already failed the schema
            // check; the != true comparison handles the nullable result.
            if (CGraphContext?.IsConnected != true)
            {
                throw new CGraphCmdletException(Strings.SessionIsNotConnectedError, 500);
            }

            // Hands this instance, the method name and the raw parameter table to
            // CmdletHelper.InvokeMethod and returns its result unchanged.
            return CmdletHelper.InvokeMethod(this, method, parameters);
        }
    }

    // microsoft.graph.directoryObject
    public class DirectoryObject : IdentifiableEntity
    {
    }

    // microsoft.graph.timeZoneBase
    public sealed class TimeZoneBase : Resource
    {
        public string Name
        {
            get { return CGraphProperties.Get<string>("Name"); }
            set { CGraphProperties.Set("Name", value); }
        }
    }

    // microsoft.graph.user
    public sealed class User : DirectoryObject
    {
        public bool? AccountEnabled
        {
            get { return CGraphProperties.Get<bool?>("AccountEnabled"); }
            set { CGraphProperties.Set("AccountEnabled", value); }
        }

        public string DisplayName
        {
            get { return CGraphProperties.Get<string>("DisplayName"); }
            set { CGraphProperties.Set("DisplayName", value); }
        }

        public string UserPrincipalName
        {
            get { return CGraphProperties.Get<string>("UserPrincipalName"); }
            set { CGraphProperties.Set("UserPrincipalName", value); }
        }
    }

    // microsoft.graph.workingHours
    public sealed class WorkingHours : Resource
    {
        public IEnumerable<string> DaysOfWeek
        {
            get { return CGraphProperties.GetCollection<IEnumerable<string>>("DaysOfWeek"); }
            set { CGraphProperties.SetCollection("DaysOfWeek", value); }
        }

        public TimeSpan? StartTime
        {
            get { return CGraphProperties.Get<TimeSpan?>("StartTime"); }
            set { CGraphProperties.Set("StartTime", value); }
        }

        public TimeSpan? EndTime
        {
            get { return CGraphProperties.Get<TimeSpan?>("EndTime"); }
            set { CGraphProperties.Set("EndTime", value); }
        }

        public TimeZoneBase TimeZone
        {
            get { return CGraphProperties.Get<TimeZoneBase>("TimeZone"); }
            set { CGraphProperties.Set("TimeZone", value); }
        }
    }

    public sealed class Session : Resource
    {
        /// <summary>
        /// The session details are plain auto-properties that can be set only within this assembly;
        /// they are not bag entries.
        /// </summary>
        public string User { get; internal set; }
        public string Tenant { get; internal set; }
        public string GraphEnvironment { get; internal set; }
        public string[] Scope { get; internal set; }

        /// <summary>
        /// Exposes the internal Schema publicly, so it stays null until the session has an endpoint
        /// and a context with a loaded schema.
        /// </summary>
        public ODataSchema GetSchema()
        {
            return Schema;
        }
    }
}
