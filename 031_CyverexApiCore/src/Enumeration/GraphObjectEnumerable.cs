/*
 * Wraps a single enumerator as an IEnumerable<T>. The enumerator is either built from a delegate
 * that produces the items, by handing it to GraphObjectEnumerator<T>, or passed in directly.
 * Create is shorthand for the delegate form.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyverex.Api.Core.Enumeration
{
    internal sealed class GraphObjectEnumerable<T> : IEnumerable<T>
    {
        private readonly IEnumerator<T> enumerator;

        public GraphObjectEnumerable(Func<IEnumerable<T>> getFunc)
        {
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
            // Every caller gets the one instance held since construction, so separate enumerations
            // share its position.
            return enumerator;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<T>)this).GetEnumerator();
        }
    }
}
