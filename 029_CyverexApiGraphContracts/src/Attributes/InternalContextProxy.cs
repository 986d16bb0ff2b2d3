/*
 * Wraps an object of unknown type and reads or writes its public NextLink property through
 * reflection. The property is looked up once, when the proxy is constructed.
 */
using System;
using System.Net.Http;
using System.Reflection;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    internal sealed class InternalContextProxy
    {
        private readonly object instance;

        private PropertyInfo nextLinkProperty;

        internal InternalContextProxy(object instance)
        {
            this.instance = instance;
            Initialize();
        }

        /// <summary>
        /// When the instance is null the property stays null, so NextLink then reads as null and
        /// writes do nothing.
        /// </summary>
        private void Initialize() 
        {
            if (instance == null) 
                return;

            var type = instance.GetType();

            nextLinkProperty = ReflectionUtils.FindProperty(type, "NextLink");
        }

        internal Uri NextLink
        {
            get { return ReflectionUtils.GetPropertyValue<Uri>(nextLinkProperty, instance); }
            set { ReflectionUtils.SetPropertyValue(nextLinkProperty, instance, value); }
        }
    }
}
