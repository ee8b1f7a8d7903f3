namespace Shared.Extensions
{
    /// <summary>
    ///     Helpers for sequences and dictionaries.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>Comma separated items for logging, e.g. "a, b, c"; empty for null.</summary>
        public static string ToArrayString<T>(this IEnumerable<T> items)
        {
            return items == null ? string.Empty : string.Join(", ", items);
        }

        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> items)
        {
            return items ?? Enumerable.Empty<T>();
        }

        public static bool CaseInsensitiveContains(this IEnumerable<string> items, string value)
        {
            return items != null && items.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when both sequences hold the same items, in any order.</summary>
        public static bool ContentEquals<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            if (ReferenceEquals(first, second)) return true;
            if (first == null || second == null) return false;

            var remaining = second.ToList();
            foreach (var item in first)
            {
                var index = remaining.FindIndex(other => Equals(item, other));
                if (index < 0) return false;
                remaining.RemoveAt(index);
            }

            return remaining.Count == 0;
        }

        /// <summary>True when both dictionaries hold the same keys with equal values.</summary>
        public static bool ContentEquals<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            if (ReferenceEquals(first, second)) return true;
            if (first == null || second == null) return false;
            if (first.Count != second.Count) return false;

            foreach (var pair in first)
            {
                if (!second.TryGetValue(pair.Key, out var value)) return false;
                if (!Equals(pair.Value, value)) return false;
            }

            return true;
        }
    }
}
