/*
 * Scenarios count as equal when their handles match, so two without a handle are equal too;
 * GetHashCode needs a non-null scenario and handle.
 */
using System.Collections.Generic;

namespace LantaTix.Common
{
	public class ScenarioEqualityComparer : IEqualityComparer<Scenario>
	{
		#region Implementation of IEqualityComparer<in Scenario>
		
		public bool Equals(Scenario x, Scenario y)
		{
			if (x == null) return (y == null);
			return (y != null && x.Handle == y.Handle);
		}

		public int GetHashCode(Scenario obj) => obj.Handle.GetHashCode();
		
		#endregion
    }
}
