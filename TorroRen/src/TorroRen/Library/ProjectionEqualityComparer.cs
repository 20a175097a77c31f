/*
 * Builds equality comparers that judge items by a key taken from each item; for example, Create(p
 * => p.Id) makes two objects with Id 3 equal. The static Create method lets the compiler infer
 * TKey from the lambda, which a constructor call cannot do.
 */
using System;
using System.Collections.Generic;

namespace TorroRen.Library
{
    /// <summary>
    /// Creates comparers that compare items by a projected key.
    /// </summary>
    public static class ProjectionEqualityComparer<TSource>
    {
        public static ProjectionEqualityComparer<TSource, TKey> Create<TKey>(Func<TSource, TKey> projection)
        {
            return new ProjectionEqualityComparer<TSource, TKey>(projection);
        }
    }

    /// <summary>
    /// Two items are equal when their projected keys are equal under the key's default comparer.
    /// </summary>
    public class ProjectionEqualityComparer<TSource, TKey> : IEqualityComparer<TSource>
    {
        private readonly Func<TSource, TKey> _projection;
        private readonly IEqualityComparer<TKey> _comparer = EqualityComparer<TKey>.Default;

        public ProjectionEqualityComparer(Func<TSource, TKey> projection)
        {
            _projection = projection ?? throw new ArgumentNullException(nameof(projection));
        }

        public bool Equals(TSource x, TSource y)
        {
            // Two nulls are equal and a null never equals a value, so the projection is never
            // called with null here.
            if (x == null && y == null)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return _comparer.Equals(_projection(x), _projection(y));
        }

        public int GetHashCode(TSource obj)
        {
            // A null item has no key to hash, so it throws here.
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            return _comparer.GetHashCode(_projection(obj));
        }
    }
}
