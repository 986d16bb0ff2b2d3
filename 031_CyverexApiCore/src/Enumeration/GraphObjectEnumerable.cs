using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyverex.Api.Core.Enumeration
{
    /// <summary>
    /// Wraps a single enumerator. When built from a factory, every GetEnumerator call returns a fresh
    /// enumerator; when built from an enumerator, that same instance is returned.
    /// </summary>
    internal sealed class GraphObjectEnumerable<T> : IEnumerable<T>
    {
        private readonly IEnumerator<T> enumerator;
        private readonly Func<IEnumerable<T>> getFunc;

        public GraphObjectEnumerable(Func<IEnumerable<T>> getFunc)
        {
            this.getFunc = getFunc;
            enumerator = new GraphObjectEnumerator<T>(getFunc);
        }

        public GraphObjectEnumerable(IEnumerator<T> enumerator)
        {
            this.enumerator = enumerator;
        }

        public static GraphObjectEnumerable<T> Create(Func<IEnumerable<T>> getFunc)
        {
            return new GraphObjectEnumerable<T>(getFunc);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // A factory-built instance yields a fresh enumerator per call; otherwise the same object
            // is shared by all callers, so its position carries over between enumerations.
            return getFunc != null ? new GraphObjectEnumerator<T>(getFunc) : enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<T>)this).GetEnumerator();
        }
    }
}
