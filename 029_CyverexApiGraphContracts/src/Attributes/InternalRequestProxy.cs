/*
 * Wraps an object of unknown type, such as the one ODataQueryOptionsProxy reads from
 * InternalRequest. It exposes that object's headers, request URI, context, inner
 * HttpRequestMessage and GetNextPageLink method through reflection. Members are looked up once per
 * proxy in the constructor, and any member that is not found makes its accessor return null.
 */
using System;
using System.Net.Http;
using System.Reflection;
using Microsoft.AspNet.OData.Query;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    internal sealed class InternalRequestProxy
    {
        private readonly object instance;

        private PropertyInfo headersProperty;
        private PropertyInfo requestUriProperty;
        private PropertyInfo contextProperty;

        private MethodInfo getNextPageLinkMethod;
        private FieldInfo innerRequestField;

        static InternalRequestProxy()
        {
            // Ensure dll is loaded by referencing a library class and accessing it.
            _ = typeof(ODataQueryOptions).Assembly;
        }

        internal InternalRequestProxy(object instance)
        {
            this.instance = instance;
            Initialize();
        }

        /// <summary>
        /// Headers, RequestUri and Context are public properties searched up the type hierarchy,
        /// while innerRequest must be a non-public instance field.
        /// </summary>
        private void Initialize()
        {
            if (instance == null)
                return;

            var type = instance.GetType();

            headersProperty = ReflectionUtils.FindProperty(type, "Headers");
            requestUriProperty = ReflectionUtils.FindProperty(type, "RequestUri");
            contextProperty = ReflectionUtils.FindProperty(type, "Context");

            getNextPageLinkMethod = ReflectionUtils.FindMethod(type, "GetNextPageLink");
            innerRequestField = ReflectionUtils.FindPrivateField(type, "innerRequest");
        }

        internal object Headers => ReflectionUtils.GetPropertyValue(headersProperty, instance);

        internal Uri RequestUri => ReflectionUtils.GetPropertyValue<Uri>(requestUriProperty, instance);

        internal object Context => ReflectionUtils.GetPropertyValue(contextProperty, instance);

        /// <summary>
        /// A new InternalContextProxy is built on every read, so the lookup on the context's type
        /// runs again each time.
        /// </summary>
        internal InternalContextProxy ContextProxy => new InternalContextProxy(ReflectionUtils.GetPropertyValue(contextProperty, instance));

        internal Uri GetNextPageLink(int pageSize)
        {
            // Returns null without calling anything when no GetNextPageLink method was found,
            // because the null-conditional skips the call.
            return (Uri)getNextPageLinkMethod?.Invoke(instance, new object[] { pageSize });
        }

        internal HttpRequestMessage InnerRequest => ReflectionUtils.GetFieldValue<HttpRequestMessage>(innerRequestField, instance);
    }
}
