/*
 * Defers fetching a sequence until enumeration begins. The first MoveNext calls the supplied
 * function once, and later calls step through its enumerator. A null result is treated as an empty
 * sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyverex.Api.Core.Enumeration
{
    internal sealed class GraphObjectEnumerator<T> : IEnumerator<T>
    {
        private readonly Func<IEnumerable<T>> getFunc;

        private bool inited;
        private IEnumerator<T> items;

        public GraphObjectEnumerator(Func<IEnumerable<T>> getFunc)
        {
            this.getFunc = getFunc;
        }

        public T Current
        {
            get
            {
                // Reading Current before the first MoveNext, or after Dispose, throws.
                if (!inited || items == null)
                    throw new InvalidOperationException();

                return items.Current;
            }
        }

        object IEnumerator.Current { get { return Current; } }

        public void Dispose()
        {
            if (inited && items != null)
            {
                items.Dispose();
                // inited stays true after this, so MoveNext returns false without calling getFunc
                // again.
                items = null;
            }
        }

        public bool MoveNext()
        {
            if (!inited)
            {
                items = getFunc()?.GetEnumerator();
                inited = true;
            }

            return items?.MoveNext() ?? false;
        }

        public void Reset()
        {
            if (!inited || items == null)
                throw new InvalidOperationException();

            items.Reset();
        }
    }
}
