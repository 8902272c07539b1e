// Stand-in (Core's net48 leg only, Mono): IReadOnlySet<T> of .NET 5+, public since the Core's
// public fields are typed with it.
using System.Collections;

namespace System.Collections.Generic
{
    /// <summary>A read-only view of a <see cref="HashSet{T}"/>.</summary>
    public sealed class IReadOnlySet<T> : IEnumerable<T>
    {
        private readonly HashSet<T> _set;
        private IReadOnlySet(HashSet<T> set) => _set = set;
        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
        public bool Contains(T item) => _set.Contains(item);
        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _set.GetEnumerator();
    }
}
