/*
 * Manages the signed-in user: signing in with a Google token, a Facebook token or a username and
 * password, registering, signing out, requesting a password reset email and registering push
 * tokens with the account server. Each network call posts JSON to a path under AuthBase and reads
 * an ApiResult<User>. Successful sign-ins and registration copy the returned user into the shared
 * Configuration and persist it. Every method reads Configuration, so GetDatabase(path, lang) must
 * have run first, and a thrown network exception comes back as an ErrorNetwork failure.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http;

namespace LantaTix.Common
{
	public static partial class LanviVex 
	{		
		/// <summary>
		/// Copies the server's user fields and mobile token into the configuration and stamps
		/// LastUpdate with local time. It returns the database write so callers can await it; after
		/// it, IsAuthenticated is true whenever the server sent a token.
		/// </summary>
		private static Task UpdateConfiguration (User user)
		{
			Configuration.UserId = user.Id;
			Configuration.UserLoginName = user.Username;
			Configuration.UserGivenName = user.FirstName;
			Configuration.UserLastName = user.LastName;
			Configuration.UserEmail = user.Email;
			Configuration.UserSharingCode = user.SharingCode;
			Configuration.MobileToken = user.MobileToken;
			Configuration.LastUpdate = DateTime.Now;
			
			return database.UpdateConfiguration (Configuration);
		}

		public static async Task<ApiResult<Configuration>> UpdateGcmToken (string token)
		{
			// A changed token is stored before the request, so it is kept even when the
			// registration fails.
			if (Configuration.GcmToken != token) {
				Configuration.GcmToken = token;
				await database.UpdateConfiguration (Configuration);
			}
						
			ApiResult<User> result = null;
			var uri = new Uri (AuthBase, "/_api/v1/notifications/register/gcm").ToString ();
			var data = new {
				notificationToken = token,
				userToken = Configuration.MobileToken,
				marketIds = Configuration.UserMarketIds,
				userLanguage = Configuration.UserLanguage,
			};

			try {
				result = await uri.PostJsonAsync(data, CancellationToken.None).ReceiveJson<ApiResult<User>>();
			} catch (Exception x) {
				return ApiResult.Failure<Configuration> (LanviVex.ErrorNetwork, x);
			}
			
			// The reply is only checked for success; the returned configuration is the local one,
			// unchanged by the reply.
			if (result.IsSuccess) {
				return ApiResult.Success(Configuration);
			}

			return ApiResult.Failure<Configuration> (result.ResultCode, null);
		}

		/// <summary>
		/// Same flow as UpdateGcmToken, storing ApnToken and posting to the apn registration path.
		/// </summary>
		public static async Task<ApiResult<Configuration>> UpdateApnToken (string token)
		{
			if (Configuration.ApnToken != token) {
				Configuration.ApnToken = token;
				await database.UpdateConfiguration (Configuration);
			}
						
			ApiResult<User> result = null;
			var uri = new Uri (AuthBase, "/_api/v1/notifications/register/apn").ToString ();
			var data = new {
				notificationToken = token,
				userToken = Configuration.MobileToken,
				marketIds = Configuration.UserMarketIds,
				userLanguage = Configuration.UserLanguage,
			};

			try {
				result = await uri.PostJsonAsync(data, CancellationToken.None).ReceiveJson<ApiResult<User>>();
			} catch (Exception x) {
				return ApiResult.Failure<Configuration> (LanviVex.ErrorNetwork, x);
			}
			
			if (result.IsSuccess) {
				return ApiResult.Success(Configuration);
			}

			return ApiResult.Failure<Configuration> (result.ResultCode, null);
		}

		public static async Task<ApiResult<Configuration>> TryGoogleAuthentication(IFinderPlatform platform, string token)
		{
			ApiResult<User> result = null;
			var uri = new Uri (AuthBase, "/_api/v1/auth/google").ToString ();

			// The stored language, market ids and both push tokens are sent along with the Google
			// token; on success the returned user replaces the stored identity.
			var data = new {
				googleToken = token,
				userLanguage = Configuration.UserLanguage,
				marketIds = Configuration.UserMarketIds,
				gcmToken = Configuration.GcmToken,
				apnToken = Configuration.ApnToken,
			};
			
			try {
				result = await uri
	                .PostJsonAsync (data, CancellationToken.None).ReceiveJson<ApiResult<User>> ();
			} catch (Exception x) {
				return ApiResult.Failure<Configuration> (LanviVex.ErrorNetwork, x);
			}
			
			if (result.IsSuccess) {
				await  UpdateConfiguration (result.Data);
				return ApiResult.Success(Configuration);
			}

			return ApiResult.Failure<Configuration> (result.ResultCode, null);
		}

		/// <summary>
		/// Same flow as TryGoogleAuthentication, with a Facebook token.
		/// </summary>
		public static async Task<ApiResult<Configuration>> TryFacebookAuthentication(IFinderPlatform platform, string token)
		{
			ApiResult<User> result = null;
			var uri = new Uri (AuthBase, "/_api/v1/auth/facebook").ToString ();

			var data = new {
				facebookToken = token,
				userLanguage = Configuration.UserLanguage,
				marketIds = Configuration.UserMarketIds,
				gcmToken = Configuration.GcmToken,
				apnToken = Configuration.ApnToken,
			};

			try {
				result = await uri
					.PostJsonAsync (data,CancellationToken.None).ReceiveJson<ApiResult<User>> ();
			} catch (Exception x) {
				return ApiResult.Failure<Configuration> (LanviVex.ErrorNetwork, x);
			}
			
			if (result.IsSuccess) {
				await UpdateConfiguration (result.Data);
				return ApiResult.Success (Configuration);
			}

			return ApiResult.Failure<Configuration> (result.ResultCode, null);
		}

		public static async Task<ApiResult<Configuration>> TryPasswordAuthentication (IFinderPlatform platform, string username, string password)
		{
			ApiResult<User> result = null;
			var uri = new Uri (AuthBase, "/_api/v1/auth/mobile/signin").ToString ();

			// Unlike the token sign-ins, this names the language field "language" and sends only
			// the gcm token, not the apn token.
			var data = new {
				username = username,
				password = password,
				marketIds = Configuration.UserMarketIds,
				language = Configuration.UserLanguage,
				gcmToken = Configuration.GcmToken
			};

			try {
				result = await uri
                    .PostJsonAsync (data, CancellationToken.None).ReceiveJson<ApiResult<User>> ();
			} catch (Exception x) {
				return ApiResult.Failure<Configuration> (LanviVex.ErrorNetwork, x);
			}
			
			if (result.IsSuccess) {
				await UpdateConfiguration (result.Data);
				return ApiResult.Success (Configuration);
			}

			return ApiResult.Failure<Configuration> (result.ResultCode, null);
		}
		
		public static async Task<ApiResult<Configuration>> TryRegister (IFinderPlatform platform, string username, string password, Configuration userData)
		{
			ApiResult<User> result;
			var uri =  new Uri (AuthBase, "/_api/v1/auth/mobile/register").ToString ();

			// Name and email come from userData, while language, markets and push tokens come from
			// the stored configuration. On success the new user is signed in straight away.
			var data = new {
				language = Configuration.UserLanguage,
				username = username,
				password = password,
				email = userData.UserEmail,
				firstname = userData.UserGivenName,
				lastname = userData.UserLastName,
				marketIds = Configuration.UserMarketIds,
				gcmToken = Configuration.GcmToken,
				apnToken = Configuration.ApnToken,
				packageName = "com.example.Toolbox",
			};

			try {
				result = await uri
						.PostJsonAsync(data, CancellationToken.None).ReceiveJson<ApiResult<User>>();
			} catch (Exception x) {
				return ApiResult.Failure<Configuration> (LanviVex.ErrorNetwork, x);
			}
			
			if (result.IsSuccess) {
				await UpdateConfiguration (result.Data);
				return ApiResult.Success (Configuration);
			}

			return ApiResult.Failure<Configuration> (result.ResultCode, null);
		}

		/// <summary>
		/// Clears the identity fields and the mobile token, saves them, then deletes every plant
		/// ListPlants(false) returns. No server call is made, and the push tokens, language and
		/// market ids stay. The configuration is saved before the plants are deleted, so a failing
		/// delete still leaves the user signed out.
		/// </summary>
		public static async Task Logout (IFinderPlatform platform)
		{
			Configuration.UserId = 0;
			Configuration.UserLoginName = null;
			Configuration.UserGivenName = null;
			Configuration.UserLastName = null;
			Configuration.UserEmail = null;
			Configuration.UserSharingCode = null;
			Configuration.UserCountry = null;
			Configuration.MobileToken = null;
			Configuration.LastUpdate = DateTime.Now;

			await database.UpdateConfiguration (Configuration);

			foreach (var plant in await database.ListPlants (false)) {
				await database.DeletePlant (plant);
			}

 		}

		public static async Task<ApiResult<Configuration>> RequestPasswordUpdate (IFinderPlatform platform, string usernameOrEmail)
		{
			ApiResult<User> result = null;
			var uri =  new Uri (AuthBase, "/_api/v1/auth/password/send-update-email").ToString ();
 
			var data = new {
				emailOrUsername = usernameOrEmail,
				language = Configuration.UserLanguage,
			};

			try {
				result = await uri
						.PostJsonAsync (data, CancellationToken.None).ReceiveJson<ApiResult<User>>();
			} catch (Exception x) {
				return ApiResult.Failure<Configuration> (LanviVex.ErrorNetwork, x);
			}
			
			// Success only means the server accepted the request; the configuration returned is
			// the current local one.
			if (result.IsSuccess) {
				return ApiResult.Success (Configuration);
			}

			return ApiResult.Failure<Configuration> (result.ResultCode, null);
		}
	}
}
