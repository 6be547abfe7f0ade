/*
 * Treats two buttons as equal when both are null or their Handle strings match exactly; hashing
 * uses Handle and throws for a null button or Handle.
 */
using System.Collections.Generic;

namespace LantaTix.Common {
    public class DeviceButtonEqualityComparer : IEqualityComparer<DeviceButton> {
        public bool Equals(DeviceButton x, DeviceButton y) {
            if(x == null) {
                return y == null;
            }
            return y != null && x.Handle == y.Handle;
        }

        public int GetHashCode(DeviceButton obj) {
            return obj.Handle.GetHashCode();
        }
    }
}
