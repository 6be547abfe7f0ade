// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// Known values of PlantShared.Status; the updater stores the API string as is, unchecked.
	/// </summary>
	public static class PlantSharedStatus
	{
		public const string Pending = "PENDING";
		public const string Accepted = "ACCEPTED";
		public const string Disabled = "DISABLED";
		public const string Rejected = "REJECTED";
	}
}
