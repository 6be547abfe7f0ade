// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	/// <summary>
	/// The interface object to LANVIVEX requests.
	/// </summary>
	public interface IApiRequest
	{
		/// <summary>
		/// CreateRequest fills this in as TOOLBOX/Android or TOOLBOX/iOS, based on the platform
		/// name.
		/// </summary>
		string ClientApplication { get; set; }
		int ClientBuild { get; set; }
	}
}
