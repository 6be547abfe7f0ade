/*
 * Syncs the user's plants with the apps server. It compares local plant versions with the
 * server's, refreshes the shares of one plant, pushes a plant's edits and hands a plant over with
 * a pin-derived encoding. A plant travels as a JSON snapshot that EncodePlantData builds from its
 * keys, devices, buttons and scenarios. Server replies are applied through PlantUpdater and
 * PlantSharedUpdater. Each request carries the platform's ClientSecret as a token query parameter,
 * and a thrown network exception becomes an ErrorNetwork failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Newtonsoft.Json;
using Org.BouncyCastle;
using Org.BouncyCastle.Security;

namespace LantaTix.Common
{
	public static partial class LanviVex 
	{
		/// <summary>
		/// Sends the handle and version of every plant ListPlants(false) returns, then applies the
		/// server's list. ACTIVE entries are updated with their data, DELETED entries are removed,
		/// and other statuses are ignored.
		/// </summary>
		public static async Task<ApiResult> CheckPlantUpdates(IFinderPlatform platform)
		{
            if (platform == null)
                throw new ArgumentNullException("platform");
            // Returns an ErrorGeneric failure instead of throwing when GetDatabase has not run.
            if (database == null)
                return ApiResult.Failure(ErrorGeneric);

			var plants = await database.ListPlants(false);

			var plantsVersions = plants.Select(x => new ApiPlantVersion 
			{
				Handle = x.Handle, 
				Version = x.Version,
			}).ToArray();

            var url = new Uri(AppsBase, "/_api/v1.2/plants/check").ToString();
            var req = ApiSupport.CreateRequest<PlantsCheckRequest>(platform);
			req.Plants = plantsVersions;
			ApiResult<PlantsCheckResponse> res;

			try {
                await url.SetQueryParam("token",platform.ClientSecret,false,Flurl.NullValueHandling.Remove)
					.PostJsonAsync(req, CancellationToken.None).ReceiveString();
                res = await url.SetQueryParam("token", platform.ClientSecret, false, Flurl.NullValueHandling.Remove)
                    .PostJsonAsync(req, CancellationToken.None).ReceiveJson<ApiResult<PlantsCheckResponse>>();
			} catch (Exception x) {
				return ApiResult.Failure(ErrorNetwork, x);
			}

			if (res.IsSuccess) {
                var updater = new PlantUpdater(database);
				if (res.Data.Plants != null) { 
					foreach (var plant in res.Data.Plants) {
						// A server plant is applied only when no local entry has the same handle
						// at an equal or higher version. Example: with plant A at version 3
						// locally, A at 4 is applied and A at 3 is skipped, and a plant B with no
						// local copy passes the check.
						if (plantsVersions.All(x => x.Handle != plant.Handle || x.Version < plant.Version)) { 
							if (plant.Status == "ACTIVE") {
								await updater.Update(plant, plant.Data);
							}
							if (plant.Status == "DELETED") {
								await updater.Delete(plant);
							}
						}
					}
				}
				return res;
			}
			return ApiResult.Failure(res.ResultCode);
		}

		/// <summary>
		/// Fetches the shares of one plant and passes the whole list to PlantSharedUpdater. A
		/// success with a null list leaves the local share data untouched. The handle is placed in
		/// the path without escaping.
		/// </summary>
		public static async Task<ApiResult> CheckPlantsShared(IFinderPlatform platform, string plantHandle)
		{
            if (platform == null)
                throw new ArgumentNullException("platform");
			if (plantHandle == null)
				throw new ArgumentNullException("plantHandle");

            var url = new Uri(AppsBase, "/_api/v1.2/plants/" + plantHandle + "/shared-by-sender").ToString();
			ApiResult<PlantsSharedCheckResponse> res;

			try {
                res = await url.SetQueryParam("token",platform.ClientSecret,false,Flurl.NullValueHandling.Remove)
					.GetJsonAsync<ApiResult<PlantsSharedCheckResponse>>(CancellationToken.None);
			} catch (Exception x) {
				return ApiResult.Failure(ErrorNetwork, x);
			}

			if (res.IsSuccess) {
				if (res.Data.PlantsShared != null) {
					var updater = new PlantSharedUpdater (database);
					await updater.Update (plantHandle, res.Data.PlantsShared);
				}

				return res;
			}
			return ApiResult.Failure(res.ResultCode);
		}

		/// <summary>
		/// Posts the plant's current version, name, status and encoded snapshot. The optional
		/// showInHome and isOwner flags stay null when not given. A missing plant throws rather
		/// than returning a failure.
		/// </summary>
		public static async Task<ApiResult> UpdatePlant(IFinderPlatform platform, string plantHandle, bool? showInHome = null, bool? isOwner = null)
		{
            if (platform == null)
                throw new ArgumentNullException("platform");
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");

			var plant = await database.LoadPlant(plantHandle);
			if (plant == null) {
				throw new InvalidOperationException ("Internal error: plant does not exists: " + plantHandle);
			}

            var url = new Uri(AppsBase, "/_api/v1.2/plants/update").ToString();
            var req = ApiSupport.CreateRequest<PlantUpdateRequest>(platform);
			req.Handle = plant.Handle;
			req.Version = plant.Version;
			req.Name = plant.Name;
			req.ShowInHome = showInHome;
			req.IsOwner = isOwner;
			req.Status = plant.Status;
			// Encoding deletes this plant's unconfigured devices from the database, so local data
			// changes before the request is sent.
			req.Data = await EncodePlantData (plant.Handle);
			ApiResult<PlantUpdateResponse> res;
			
			try {
                res = await url.SetQueryParam("token",platform.ClientSecret,false,Flurl.NullValueHandling.Remove)
					.PostJsonAsync(req, CancellationToken.None).ReceiveJson<ApiResult<PlantUpdateResponse>>();
			} catch (Exception x) {
				return ApiResult.Failure(ErrorNetwork, x);
			}

			if (res.IsSuccess) {
				// Only a higher version from the server is applied locally; an equal or lower one
				// leaves the local plant as it is.
				if (res.Data.Plant.Version > plant.Version) {
                    var updater = new PlantUpdater(database);
					await updater.Update (res.Data.Plant, res.Data.Plant.Data);
				}
				return res;
			}
			return ApiResult.Failure(res.ResultCode);
		}
		
		/// <summary>
		/// Makes sure the plant has a salt, then encodes the snapshot with the pin and that salt
		/// through ApiSupport.EncodeData. The result is sent as PinHash and PinSalt. On success,
		/// the single returned share is merged through PlantSharedUpdater.
		/// </summary>
		public static async Task<ApiResult> HandoverPlant(IFinderPlatform platform, PlantShareInfo info) 
		{
            if (platform == null)
                throw new ArgumentNullException("platform");
            if (info == null)
				throw new ArgumentNullException("info");

			var plant = await database.LoadPlant(info.PlantHandle);
			if (plant == null) {
				throw new InvalidOperationException ("Internal error: plant does not exists: " + info.PlantHandle);
			}
			await EnsurePlantHasSalt (plant);

            var url = new Uri(AppsBase, "/_api/v1.2/plants/handovers").ToString();
            var req = ApiSupport.CreateRequest<PlantHandoverRequest>(platform);
			req.PlantHandle = plant.Handle;
			req.CopyFrom (info);
			var data = await EncodePlantData (plant.Handle);
			// Without a pin, the fixed default is used, so the encoding always has a pin.
			var pin = info.HasPin ? info.Pin : "00000"; // default pincode 
			var encoding = ApiSupport.EncodeData (data, pin, plant.Salt);
			req.PinHash = encoding.Data;
			req.PinSalt = encoding.Salt;
			ApiResult<PlantHandoverResponse> res;

			try {
                res = await url.SetQueryParam("token",platform.ClientSecret,false,Flurl.NullValueHandling.Remove)
					.PostJsonAsync(req, CancellationToken.None).ReceiveJson<ApiResult<PlantHandoverResponse>>();
			} catch (Exception x) {
				return ApiResult.Failure(ErrorNetwork, x);
			}

			if (res.IsSuccess) {
                var updater = new PlantSharedUpdater(database);
				await updater.Update(plant.Handle, new[] { res.Data.PlantShared });
				return res;
			}
			return ApiResult.Failure(res.ResultCode);
		}		

		/// <summary>
		/// Unconfigured devices are deleted first so they stay out of the snapshot. Each list is
		/// reduced with its own equality comparer, and Distinct keeps the first item of each equal
		/// group.
		/// </summary>
		private static async Task<string> EncodePlantData(string plantHandle)
		{
			await database.DeleteUnconfiguredDevices (plantHandle);

			var data = new ApiPlantData {
				Keys = (await database.ListKeysByPlant (plantHandle)).Distinct (new KeyEqualityComparer ()).ToArray (),
				Devices = (await database.ListDevicesByPlant (plantHandle)).Distinct (new DeviceEqualityComparer ()).ToArray (),
				DeviceButtons = (await database.ListDeviceButtonsByPlant (plantHandle)).Distinct(new DeviceButtonEqualityComparer()).ToArray(),
				VirtualButtons = (await database.ListVirtualButtonsByPlant (plantHandle)).Distinct (new VirtualButtonEqualityComparer ()).ToArray (),
				Scenarios = (await database.ListScenariosByPlant (plantHandle)).Distinct (new ScenarioEqualityComparer ()).ToArray (),
			};
			return JsonConvert.SerializeObject (data); 
		}

		/// <summary>
		/// Parses synchronously, so invalid JSON throws on the call itself rather than inside the
		/// returned task.
		/// </summary>
		private static Task<ApiPlantData> DecodePlantData(string data)
		{
			var result = JsonConvert.DeserializeObject<ApiPlantData> (data);
			return Task.FromResult<ApiPlantData>(result);
		}

		/// <summary>
		/// A 16-byte random salt is generated and persisted only when none exists, so later
		/// handovers of the same plant reuse it.
		/// </summary>
		private static async Task<Plant> EnsurePlantHasSalt(Plant plant)
		{
			if (plant.Salt == null) { 
				plant.Salt = new byte [16];
				new SecureRandom().NextBytes (plant.Salt);
				await database.UpdatePlant (plant);
			}
			return plant;
		}
	}
}
