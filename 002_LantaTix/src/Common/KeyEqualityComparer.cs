/*
 * Matches keys by Handle alone, ignoring Type, Secret and Id; two nulls are equal, and GetHashCode
 * needs a non-null Handle.
 */
using System.Collections.Generic;

namespace LantaTix.Common {
    public class KeyEqualityComparer : IEqualityComparer<Key> {
        public bool Equals(Key x, Key y) {
            if(x == null) {
                return y == null;
            }
            return y != null && x.Handle == y.Handle;
        }

        public int GetHashCode(Key obj) {
            return obj.Handle.GetHashCode();
        }
    }
}
