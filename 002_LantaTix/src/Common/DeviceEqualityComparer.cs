/*
 * Devices are equal when both are null or their Handle strings match; the hash comes from Handle,
 * so Handle must be non-null.
 */
using System.Collections.Generic;

namespace LantaTix.Common {
    public class DeviceEqualityComparer : IEqualityComparer<Device> {
        public bool Equals(Device x, Device y) {
            if(x == null) {
                return y == null;
            }
            return y != null && x.Handle == y.Handle;
        }

        public int GetHashCode(Device obj) {
            return obj.Handle.GetHashCode();
        }
    }
}
