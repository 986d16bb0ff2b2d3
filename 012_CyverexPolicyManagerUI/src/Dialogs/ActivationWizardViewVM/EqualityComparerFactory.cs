/*
 * Builds an IEqualityComparer<T> from two delegates, so callers can pass custom equality rules to
 * hash-based collections or LINQ operators without writing a comparer class. Create checks both
 * delegates and wraps them in the private nested Comparer, which forwards each call unchanged.
 */
using Cyverex.CommonUI;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManagerUI.SecurityTemplates.RegistryMonitor;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Web;
using System.Windows;
using System.Windows.Controls;

namespace Cyverex.PolicyManagerUI.Dialogs.ActivationWizardViewVM
{
    public static class EqualityComparerFactory
    {
        public static IEqualityComparer<T> Create<T>(Func<T, int> getHashCode, Func<T, T, bool> equals)
        {
            // Both delegates are checked here, so a missing one fails when the comparer is built
            // rather than at its first use.
            if (getHashCode == null)
            {
                throw new ArgumentNullException("getHashCode");
            }

            if (equals == null)
            {
                throw new ArgumentNullException("equals");
            }

            return new Comparer<T>(getHashCode, equals);
        }

        private class Comparer<T> : IEqualityComparer<T>
        {
            private readonly Func<T, int> _getHashCode;

            private readonly Func<T, T, bool> _equals;

            public Comparer(Func<T, int> getHashCode, Func<T, T, bool> equals)
            {
                this._getHashCode = getHashCode;
                this._equals = equals;
            }

            /// <summary>
            /// The two delegates must agree: values judged equal here must return the same hash, or
            /// hash-based lookups will miss matches.
            /// </summary>
            public bool Equals(T x, T y) => this._equals(x, y);

            public int GetHashCode(T obj) => this._getHashCode(obj);
        }
    }
}
