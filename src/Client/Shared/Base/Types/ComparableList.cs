/*
 * A string list with content equality through ContentEquals, usable as a dictionary key or set
 * member.
 */
using System.Collections.Generic;

using Shared.Extensions;

namespace Shared.Base.Types;

public class ComparableList : List<string> {
    public ComparableList() { }
    public ComparableList(IEnumerable<string> list) : base(list) { }

    public override bool Equals(object obj) {
        if (obj is null) return false;
        if (obj is ComparableList list) return Equals(list);
        return false;
    }

    protected bool Equals(ComparableList other) {
        return other.ContentEquals(this);
    }

    public override int GetHashCode() {
        // Summing item hashes makes the hash independent of order, and null items contribute 0.
        return this.Aggregate(0, (hash, item) => hash + (item?.GetHashCode() ?? 0));
    }
}
