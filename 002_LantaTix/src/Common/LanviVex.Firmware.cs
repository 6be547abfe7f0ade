/*
 * Asks the apps server whether a newer firmware exists for a device model and downloads firmware
 * bytes from a given URL. Both wrap their result in ApiResult, so a thrown network exception comes
 * back as an ErrorNetwork failure instead of propagating.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;

namespace LantaTix.Common
{
	public static partial class LanviVex 
	{
		public static async Task<ApiResult<FirmwareUpdateData>> CheckFirmwareUpdate(IFinderPlatform platform, string model, string handle, int currentVersionNumber, string section = null)
		{
            if (platform == null)
                throw new ArgumentNullException("platform");
			// The values are formatted into the query unescaped, and a null section becomes an
			// empty s value. The token parameter added below is dropped when ClientSecret is null.
			var uri = new Uri(AppsBase, string.Format("/_api/v1.2/firmware?m={0}&h={1}&v={2}&s={3}", model, handle, currentVersionNumber, section)).ToString();
			ApiResult<FirmwareUpdateData> result = null;

			try {
                result = await uri.SetQueryParam("token",platform.ClientSecret,false,NullValueHandling.Remove)
				    .GetJsonAsync<ApiResult<FirmwareUpdateData>>(CancellationToken.None);
			} catch (Exception x) {
				return ApiResult.Failure<FirmwareUpdateData>(LanviVex.ErrorNetwork, x);
			}
			
			if (result.IsSuccess) {
				return result;
			}
			
			// A reply that parsed but reported failure is reduced to its result code.
			return ApiResult.Failure<FirmwareUpdateData>(result.ResultCode, null);
		}

		public static async Task<ApiResult<byte[]>> DownloadFirmwareUpdate(string url)
		{
			byte[] result = null;

			try {
				result = await url.GetBytesAsync(CancellationToken.None);
			} catch (Exception x) {
				return ApiResult.Failure<byte[]>(LanviVex.ErrorNetwork, x);
			}
			
			return ApiResult.Success(result);
		}
	}
}
