/*
 * Virtual buttons count as equal when their handles match, two nulls included; GetHashCode throws
 * NullReferenceException for a null button or handle.
 */
using System.Collections.Generic;

namespace LantaTix.Common
{
	public class VirtualButtonEqualityComparer : IEqualityComparer<VirtualButton>
	{
		#region Implementation of IEqualityComparer<in VirtualButton>
		
		public bool Equals(VirtualButton x, VirtualButton y)
		{
			if (x == null) return (y == null);
			return (y != null && x.Handle == y.Handle);
		}

		public int GetHashCode(VirtualButton obj) => obj.Handle.GetHashCode();
		
		#endregion
	}
}
