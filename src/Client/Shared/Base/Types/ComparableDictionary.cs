/*
 * A string-to-object dictionary with content equality: Equals accepts only another
 * ComparableDictionary and defers to ContentEquals.
 */
using System.Collections.Generic;

using Shared.Extensions;

namespace Shared.Base.Types;

public class ComparableDictionary : Dictionary<string, object> {
    public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary) { }

    public override bool Equals(object obj) {
        if (obj is null) return false;
        if (obj is ComparableDictionary dict) return Equals(dict);
        return false;
    }

    protected bool Equals(ComparableDictionary other) {
        return other.ContentEquals(this);
    }

    /// <summary>
    /// XOR of per-entry hashes is commutative, so equal entries give equal hashes whatever the
    /// insertion order.
    /// </summary>
    public override int GetHashCode() {
        return this.Aggregate(0, (hash, pair) => hash ^ HashCode.Combine(pair.Key, pair.Value));
    }
}
