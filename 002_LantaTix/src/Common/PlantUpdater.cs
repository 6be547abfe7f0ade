/*
 * Brings the local database copy of one plant in line with a server plant and its contents. Update
 * loads or creates the Plant row and copies the plant fields. It then syncs keys, devices, device
 * buttons, virtual buttons and scenarios, in that order. Each sync uses the same pattern: match
 * incoming items to stored rows by Handle, create the rows that are missing, save each one, and
 * delete the stored rows the server no longer returned. The plant row is saved last with IsDirty
 * cleared, and Delete removes a stored plant unless it is already marked DELETED.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	public class PlantUpdater
	{
		private readonly FinderDatabase database;

		public PlantUpdater(FinderDatabase database)
		{
			if (database == null)
			{
				throw new ArgumentNullException(nameof(database));
			}
			this.database = database;
		}

		/// <summary>
		/// plant must not be null. A null plantData is replaced by a new ApiPlantData, and each
		/// array it yields is enumerated by Distinct, which throws on null.
		/// </summary>
		public async Task<Plant> Update(ApiPlant plant, ApiPlantData plantData)
		{
			var existing = await database.LoadPlant(plant.Handle);
			if (existing == null)
			{
				existing = await database.CreatePlant(plant.Handle, plant.Name);
			}

			// Plant fields are copied here, but the row is written only at the end, so if a child
			// sync throws, this call never updates the plant row.
			UpdatePlant(existing, plant);
			plantData = plantData ?? new ApiPlantData();
			await UpdateKeys(database, plant.Handle, plantData.Keys);
			await UpdateDevices(database, plant.Handle, plantData.Devices);
			await UpdateDeviceButtons(database, plant.Handle, plantData.DeviceButtons);
			await UpdateVirtualButtons(database, plant.Handle, plantData.VirtualButtons);
			await UpdateScenarios(database, plant.Handle, plantData.Scenarios);

			// Cleared because the local copy now matches the server; this is set just before the
			// single UpdatePlant write.
			existing.IsDirty = false;
			await database.UpdatePlant(existing);
			return existing;
		}

		public async Task Delete(ApiPlant plant)
		{
			var existing = await database.LoadPlant(plant.Handle);
			// A plant that is missing locally, or already marked DELETED, is left alone.
			if (existing != null && existing.Status != "DELETED")
			{
				await database.DeletePlant(existing);
			}
		}

		private static async Task UpdateKeys(FinderDatabase database, string plantHandle, Key[] keys)
		{
			var oldKeys = await database.ListKeysByPlant(plantHandle);
			// Distinct drops incoming keys that the comparer treats as equal, keeping the first
			// one, so each stored row is written only once per sync.
			foreach (var key in keys.Distinct(new KeyEqualityComparer()))
			{
				// SingleOrDefault throws if two stored keys share a Handle. A matched row is
				// removed from oldKeys, so only unmatched rows remain for deletion.
				var existing = oldKeys.SingleOrDefault(x => x.Handle == key.Handle);
				if (existing == null)
				{
					// A new row gets only the handle here; every other field comes from UpdateKey
					// below.
					existing = await database.CreateKey(key.Handle);
				}
				else
				{
					oldKeys.Remove(existing);
				}
				UpdateKey(existing, key);
				await database.UpdateKey(existing);
			}

			// For example, with stored A, B, C and incoming B, D: B is updated, D is created, and
			// A and C are deleted in one DeleteKeysIn call.
			if (oldKeys.Count > 0)
			{
				await database.DeleteKeysIn(plantHandle, oldKeys.Select(x => x.Handle).ToArray());
			}
		}

		private static async Task UpdateDevices(FinderDatabase database, string plantHandle, Device[] devices)
		{
			var oldDevices = await database.ListDevicesByPlant(plantHandle);
			// This follows the same match, create, save and delete pattern as UpdateKeys, keyed on
			// Handle.
			foreach (var device in devices.Distinct(new DeviceEqualityComparer()))
			{
				var existing = oldDevices.SingleOrDefault(x => x.Handle == device.Handle);
				if (existing == null)
				{
					// Unlike CreateKey, device rows are created with the plant handle.
					existing = await database.CreateDevice(plantHandle, device.Handle);
				}
				else
				{
					oldDevices.Remove(existing);
				}
				UpdateDevice(existing, device);
				await database.UpdateDevice(existing);
			}

			if (oldDevices.Count > 0)
			{
				await database.DeleteDevicesIn(plantHandle, oldDevices.Select(x => x.Handle).ToArray());
			}
		}

		private static async Task UpdateDeviceButtons(FinderDatabase database, string plantHandle, DeviceButton[] deviceButtons)
		{
			var oldButtons = await database.ListDeviceButtonsByPlant(plantHandle);
			foreach (var deviceButton in deviceButtons.Distinct(new DeviceButtonEqualityComparer()))
			{
				var existing = oldButtons.SingleOrDefault(x => x.Handle == deviceButton.Handle);
				if (existing == null)
				{
					existing = await database.CreateDeviceButton(plantHandle, deviceButton.Handle);
				}
				else
				{
					oldButtons.Remove(existing);
				}
				UpdateDeviceButton(existing, deviceButton);
				await database.UpdateDeviceButton(existing);
			}

			if (oldButtons.Count > 0)
			{
				// delete buttons not returned by API
				await database.DeleteDeviceButtonsIn(plantHandle, oldButtons.Select(x => x.Handle).ToArray());
			}
		}

		private static async Task UpdateVirtualButtons(FinderDatabase database, string plantHandle, VirtualButton[] virtualButtons)
		{
			var oldButtons = await database.ListVirtualButtonsByPlant(plantHandle);
			foreach (var virtualButton in virtualButtons.Distinct(new VirtualButtonEqualityComparer()))
			{
				var existing = oldButtons.SingleOrDefault(x => x.Handle == virtualButton.Handle);
				if (existing == null)
				{
					existing = await database.CreateVirtualButton(plantHandle, virtualButton.Handle);
				}
				else
				{
					oldButtons.Remove(existing);
				}
				UpdateVirtualButton(existing, virtualButton);
				await database.UpdateVirtualButton(existing);
			}

			if (oldButtons.Count > 0)
			{
				// delete buttons not returned by API
				await database.DeleteVirtualButtonsIn(plantHandle, oldButtons.Select(x => x.Handle).ToArray());
			}
		}

		private static async Task UpdateScenarios(FinderDatabase database, string plantHandle, Scenario[] scenarios)
		{
			var oldScenarios = await database.ListScenariosByPlant(plantHandle);
			foreach (var scenario in scenarios.Distinct(new ScenarioEqualityComparer()))
			{
				var existing = oldScenarios.SingleOrDefault(x => x.Handle == scenario.Handle);
				if (existing == null)
				{
					existing = await database.CreateScenario(plantHandle, scenario.Handle);
				}
				else
				{
					oldScenarios.Remove(existing);
				}
				UpdateScenario(existing, scenario);
				await database.UpdateScenario(existing);
			}

			if (oldScenarios.Count > 0)
			{
				// delete scenarios not returned by API
				await database.DeleteScenariosIn(plantHandle, oldScenarios.Select(x => x.Handle).ToArray());
			}
		}

		/// <summary>
		/// Copies the server fields. The server's LastSave goes into ServerLastSave, and IsDirty is
		/// left for Update to set.
		/// </summary>
		private static void UpdatePlant(Plant existing, ApiPlant update)
		{
			existing.Name = update.Name;
			existing.ShowInHome = update.ShowInHome;
			existing.Role = update.Role;
			existing.AccessPolicy = update.AccessPolicy;
			existing.AccessFrom = update.AccessFrom;
			existing.AccessTo = update.AccessTo;
			existing.HasOwner = update.HasOwner;
			existing.ServerLastSave = update.LastSave;
			existing.Version = update.Version;
			existing.Status = update.Status;
		}

		/// <summary>
		/// Handle is not copied because it is the match key; every other synced field is
		/// overwritten from the server.
		/// </summary>
		private static void UpdateKey(Key existing, Key update)
		{
			existing.Button = update.Button;
			existing.Channel = update.Channel;
			existing.DeviceButtonHandle = update.DeviceButtonHandle;
			existing.DeviceHandle = update.DeviceHandle;
			existing.Index = update.Index;
			existing.Pin = update.Pin;
			existing.ScenarioHandle = update.ScenarioHandle;
			existing.Secret = update.Secret;
			existing.Type = update.Type;
			existing.VirtualButtonHandle = update.VirtualButtonHandle;
			existing.UserId = update.UserId;
			existing.IsCloud = update.IsCloud;
			existing.LastSave = update.LastSave;
			// Counter only moves forward: a stored 12 with an incoming 9 stays 12, while an
			// incoming 15 gives 15.
			if (existing.Counter < update.Counter)
			{
				existing.Counter = update.Counter;
			}
		}

		private static void UpdateDevice(Device existing, Device update)
		{
			existing.Address = update.Address;
			existing.Configuration = update.Configuration;
			existing.Data = update.Data;
			existing.DeviceId = update.DeviceId;
			existing.Name = update.Name;
			existing.Pin = update.Pin;
			// The row's PlantHandle is taken from the server item rather than from the handle it
			// was listed under.
			existing.PlantHandle = update.PlantHandle;
			existing.Tag = update.Tag;
			existing.UserId = update.UserId;
			existing.GatewayHandle = update.GatewayHandle;
			existing.IsCloud = update.IsCloud;
			existing.LastSave = update.LastSave;
		}

		private static void UpdateDeviceButton(DeviceButton existing, DeviceButton update)
		{
			existing.Data = update.Data;
			existing.Name = update.Name;
			existing.PlantHandle = update.PlantHandle;
			existing.Type = update.Type;
			existing.UserId = update.UserId;
			existing.IsCloud = update.IsCloud;
			existing.LastSave = update.LastSave;
		}

		private static void UpdateVirtualButton(VirtualButton existing, VirtualButton update)
		{
			existing.Name = update.Name;
			existing.PlantHandle = update.PlantHandle;
			existing.Secret = update.Secret;
			existing.Type = update.Type;
			existing.UserId = update.UserId;
			existing.IsCloud = update.IsCloud;
			existing.LastSave = update.LastSave;
			// Same forward-only rule as for keys: a smaller server counter never lowers the stored
			// one.
			if (existing.Counter < update.Counter)
			{
				existing.Counter = update.Counter;
			}
		}

		private static void UpdateScenario(Scenario existing, Scenario update)
		{
			existing.Configuration = update.Configuration;
			existing.DeviceHandle = update.DeviceHandle;
			existing.Index = update.Index;
			existing.Name = update.Name;
			existing.Type = update.Type;
			existing.UserId = update.UserId;
			existing.IsCloud = update.IsCloud;
			existing.LastSave = update.LastSave;
		}
	}
}
