using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace

namespace LantaTix.Common
{
	public class PlantSharedUpdater
	{
		private readonly FinderDatabase database;

		public PlantSharedUpdater(FinderDatabase database)
		{
			if (database == null)
			{
				throw new ArgumentNullException(nameof(database));
			}
			this.database = database;
		}

		/// <summary>
		/// Makes the local shares of one plant match items: each Handle is created or updated, and
		/// local shares missing from items are deleted.
		/// </summary>
		public async Task Update(string plantHandle, IEnumerable<ApiPlantShared> items)
		{
			if (plantHandle == null)
			{
				throw new ArgumentNullException(nameof(plantHandle));
			}
			if (items == null)
			{
				throw new ArgumentNullException(nameof(items));
			}

			// for each plant in the input list
			// - find db record by id - create if dont exist
			// for each record in database for that plant
			// - if record id not in input list - delete it

			var oldPlantsShared = await database.ListPlantsShared(plantHandle);
			foreach (var item in items)
			{
				// Items for other plants are skipped, and their local records are left untouched.
				if (item.PlantHandle != plantHandle)
				{
					continue;
				}

				// SingleOrDefault throws if two local rows share a handle.
				var existing = oldPlantsShared.SingleOrDefault(x => x.Handle == item.Handle);
				if (existing == null)
				{
					existing = await database.CreatePlantShared(item.Handle, plantHandle, item.PlantName);
				}
				else
				{
					// Removing matched rows leaves only the rows the API no longer returns, and
					// those are deleted below.
					oldPlantsShared.Remove(existing);
				}

				UpdatePlantShared(existing, item);
				await database.UpdatePlantShared(existing);
			}

			if (oldPlantsShared.Count > 0)
			{
				// delete plants not returned by API
				foreach (var plant in oldPlantsShared)
				{
					await database.DeletePlantShared(plant);
				}
			}
		}

		private static void UpdatePlantShared(PlantShared existing, ApiPlantShared update)
		{
			existing.RecipientGivenName = update.RecipientGivenName;
			existing.RecipientLastName = update.RecipientLastName;
			existing.RecipientEmail = update.RecipientEmail;
			existing.HasPin = update.HasPin;
			// The API may omit the dates, so existing values are kept. The other fields are
			// overwritten even with null.
			existing.SharedOn = update.SharedOn ?? existing.SharedOn;
			existing.AcceptedOn = update.AcceptedOn ?? existing.AcceptedOn;
			existing.RejectedOn = update.RejectedOn ?? existing.RejectedOn;
			existing.Status = update.Status;
		}
	}
}
