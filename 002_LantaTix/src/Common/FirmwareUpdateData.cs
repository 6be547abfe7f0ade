/*
 * Holds a firmware version's display name, numeric version and download URL.
 */
namespace LantaTix.Common
{
	public class FirmwareUpdateData
	{
		public string VersionName { get; set; }
		public int VersionNumber { get; set; }
		public string DownloadUrl { get; set; }
	}
}
