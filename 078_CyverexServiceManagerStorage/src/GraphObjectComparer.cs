/*
 * Orders graph objects by a chain of query order clauses, trying each clause's property in turn
 * until one differs. Property paths split on "/" to reach nested values, and each clause's
 * direction sets the sign of its result.
 */
using System;
using System.Collections.Generic;
using Microsoft.OData.UriParser;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Storage
{
    public class GraphObjectComparer : IComparer<GraphObject>
    {
        private readonly IQueryOrder _order;

        public GraphObjectComparer(IQueryOrder order)
        {
            _order = order;
        }

        public int Compare(GraphObject? x, GraphObject? y)
        {
            // When y is null the result is -1 whatever x is, so a null y sorts after x.
            if (y == null)
                return -1;
            
            for (var order = _order; order != null; order = order.ThenBy)
            {
                // asc is 1 or -1 and multiplies the clause result, so a descending clause reverses
                // its ordering.
                var asc = order.Direction == OrderByDirection.Ascending ? 1 : -1;
                var result = CompareByProperty(x!, y, order.PropertyName, asc);
                if (result != 0)
                    return result;
            }
            return 0;
        }

        static int CompareByProperty(GraphObject x, GraphObject y, string property, int asc)
        {
            var xValue = x.GetNested(property.Split("/"));
            var yValue = y.GetNested(property.Split("/"));
            
            // This is reference equality on object, so two nulls or the same instance count as
            // equal, while equal boxed values fall through to CompareValues.
            if (xValue == yValue)
                return 0;
            
            // Null sorts first when ascending and last when descending: with asc = -1, a null x
            // gives 1.
            if (xValue == null)
                return -1 * asc;
            
            if (yValue == null)
                return asc;
            
            return CompareValues(xValue, yValue) * asc;
        }

        static int CompareValues(object x, object y)
        {
            // Both values must have the same runtime type and implement IComparable, otherwise
            // NotImplementedException is thrown, e.g. an int against a long.
            if (x.GetType() != y.GetType())
                throw new NotImplementedException();
            
            if (x is IComparable c)
                return c.CompareTo(y);
            
            throw new NotImplementedException();
        }
    }
}
