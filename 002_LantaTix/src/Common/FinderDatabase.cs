/*
 * Stores and queries a local SQLite database of plants, devices, buttons, keys, scenarios and
 * device configurations through one shared SQLiteAsyncConnection, and migrates that database's
 * schema. UpgradeSchema is meant to run first: it creates or alters tables while holding the
 * connection lock, brings the configuration row to schema version 7 and caches it in the
 * Configuration property. Rows refer to each other by string handles, not numeric ids. Devices and
 * buttons carry a plant handle, and keys point at a device, a button, a virtual button or a
 * scenario, so the delete methods remove dependent key and scenario rows before the row they
 * depend on. Most other members are short wrappers over Table<T> queries or raw SQL, while the
 * counter and free-index helpers compute their values in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LantaTix.Common;
using Newtonsoft.Json;
using Org.BouncyCastle.Security;
using SQLite;

namespace LantaTix.Common
{
    /// <summary>
    /// Every method goes through the single injected connection. The class keeps no cache apart
    /// from the Configuration row that UpgradeSchema stores.
    /// </summary>
    public class FinderDatabase : IDisposable
    {
        /// <summary>
        /// This connection is shared by all methods and is supplied and owned by the caller.
        /// Nothing in this class opens or closes it.
        /// </summary>
        readonly SQLiteAsyncConnection connection;
        /// <summary>
        /// The field is declared as Random but holds BouncyCastle's SecureRandom, so NextBytes
        /// calls below draw from that generator. It fills the 16-byte secrets for keys and virtual
        /// buttons.
        /// </summary>
        readonly Random random = new SecureRandom();

        /// <summary>
        /// A null connection is rejected here, so later methods can use the field without checking
        /// it.
        /// </summary>
        public FinderDatabase(SQLiteAsyncConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
        }

        #region Dispose

        /// <summary>
        /// Releases nothing: the connection is not closed here, so its lifetime stays with whoever
        /// created it.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Holds null until UpgradeSchema has run. After that it is the configuration row that was
        /// just written, with SchemaVersion 7 and non-null language and markets.
        /// </summary>
        public Configuration Configuration
        {
            get;
            private set;
        }

        /// <summary>
        /// Works on the synchronous connection inside the lock, so the create and alter steps run
        /// as one block that no other call on this connection can interleave. The version checks
        /// are sequential ifs, not else-ifs, so one call can chain upgrades. For example, version 1
        /// becomes 3, the version 3 block then makes it 4, the version 4 block makes it 6, and the
        /// version 6 block makes it 7.
        /// </summary>
        public void UpgradeSchema(Configuration configuration, string lang)
        {
            // GetConnection exposes the underlying SQLiteConnectionWithLock, whose Lock() is
            // needed for the synchronous Execute/CreateTable calls below.
            var conn = this.connection.GetConnection();
            using (conn.Lock())
            {
                // A null configuration means there is no stored row yet. Every current table is
                // created, and the new row starts at version 7, so none of the upgrade blocks
                // below match it.
                if (configuration == null)
                {
                    SafeCreateTable<Configuration>(conn);
                    SafeCreateTable<DeviceConfiguration>(conn);
                    SafeCreateTable<DeviceConfigurationShared>(conn);
                    SafeCreateTable<Plant>(conn);
                    SafeCreateTable<PlantShared>(conn);
                    SafeCreateTable<Device>(conn);
                    SafeCreateTable<DeviceButton>(conn);
                    SafeCreateTable<VirtualButton>(conn);
                    SafeCreateTable<Key>(conn);
                    SafeCreateTable<Scenario>(conn);
                    // Id 0 makes this the single configuration row that InsertOrReplace later
                    // writes or overwrites. UserMarkets defaults to the string "1".
                    configuration = new Configuration
                    {
                        Id = 0,
                        SchemaVersion = 7,
                        UserLanguage = LanviVex.GetConfiguredLanguage(lang),
                        UserMarkets = "1",
                    };
                }
                // Version 1 needs the shared-configuration table plus four cloud-related columns
                // on device_configurations. It is then treated as version 3, which skips the
                // version 2 block.
                if (configuration.SchemaVersion == 1)
                {
                    SafeCreateTable<DeviceConfigurationShared>(conn);
                    SafeExecute(conn, "ALTER TABLE device_configurations ADD COLUMN is_cloud boolean");
                    SafeExecute(conn, "ALTER TABLE device_configurations ADD COLUMN user_id integer");
                    SafeExecute(conn, "ALTER TABLE device_configurations ADD COLUMN origin_id integer");
                    SafeExecute(conn, "ALTER TABLE device_configurations ADD COLUMN origin_user_id integer");
                    configuration.SchemaVersion = 3;
                }
                // Version 2 only lacks is_cloud. The other three columns added for version 1 are
                // not added here.
                if (configuration.SchemaVersion == 2)
                {
                    SafeExecute(conn, "ALTER TABLE device_configurations ADD COLUMN is_cloud boolean");
                    configuration.SchemaVersion = 3;
                }
                // Adds the market and push-token columns to configuration and drops the News,
                // Product and ProductGroup tables. SafeDropTable ignores any failure, so tables
                // that are already gone do no harm.
                if (configuration.SchemaVersion == 3)
                {
                    SafeExecute(conn, "ALTER TABLE configuration ADD COLUMN user_markets text");
                    SafeExecute(conn, "ALTER TABLE configuration ADD COLUMN gcm_token text");
                    SafeExecute(conn, "ALTER TABLE configuration ADD COLUMN apn_token text");
                    SafeDropTable<News>(conn);
                    SafeDropTable<Product>(conn);
                    SafeDropTable<ProductGroup>(conn);
                    configuration.SchemaVersion = 4;
                }
                // Creates the plant, device, button, key and scenario tables and sets the version
                // straight to 6, so the version 5 column additions are never run on this path.
                if (configuration.SchemaVersion == 4)
                {
                    SafeCreateTable<Plant>(conn);
                    SafeCreateTable<PlantShared>(conn);
                    SafeCreateTable<Device>(conn);
                    SafeCreateTable<DeviceButton>(conn);
                    SafeCreateTable<VirtualButton>(conn);
                    SafeCreateTable<Key>(conn);
                    SafeCreateTable<Scenario>(conn);
                    configuration.SchemaVersion = 6;
                }
                // Reached only by data stored at version 5. It adds the sync, role and access
                // columns to plants, plant_name to plants_shared and gateway_handle to devices.
                if (configuration.SchemaVersion == 5)
                {
                    SafeExecute(conn, "ALTER TABLE plants ADD COLUMN version integer");
                    SafeExecute(conn, "ALTER TABLE plants ADD COLUMN is_dirty boolean");
                    SafeExecute(conn, "ALTER TABLE plants ADD COLUMN role text");
                    SafeExecute(conn, "ALTER TABLE plants ADD COLUMN access_policy text");
                    SafeExecute(conn, "ALTER TABLE plants ADD COLUMN access_from timestamp");
                    SafeExecute(conn, "ALTER TABLE plants ADD COLUMN access_to timestamp");
                    SafeExecute(conn, "ALTER TABLE plants ADD COLUMN has_owner boolean");

                    SafeExecute(conn, "ALTER TABLE plants_shared ADD COLUMN plant_name text");

                    SafeExecute(conn, "ALTER TABLE devices ADD COLUMN gateway_handle text");
                    configuration.SchemaVersion = 6;
                }
                // The last step, which adds firmware_version to devices.
                if (configuration.SchemaVersion == 6)
                {
                    SafeExecute(conn, "ALTER TABLE devices ADD COLUMN firmware_version integer");
                    configuration.SchemaVersion = 7;
                }

                // Forces version 7 whatever the starting value was. A version outside 1–7 (for
                // example 0 or 8) skips every block above and is still stamped 7.
                configuration.SchemaVersion = 7;
                // Rows that came from older schemas may lack these values, so they are filled with
                // the same defaults a fresh configuration gets.
                if (configuration.UserLanguage == null)
                {
                    configuration.UserLanguage = LanviVex.GetConfiguredLanguage(lang);
                }
                if (configuration.UserMarkets == null)
                {
                    configuration.UserMarkets = "1";
                }
                // InsertOrReplace keys on the row's primary key, so this overwrites the existing
                // configuration row instead of adding a second one.
                conn.InsertOrReplace(configuration);
            }
            // Set after the lock is released, and only if no exception escaped the block above.
            this.Configuration = configuration;
        }

        /// <summary>
        /// Runs one raw SQL statement and discards any exception, so a repeated ALTER TABLE ADD
        /// COLUMN on a column that already exists leaves the upgrade running.
        /// </summary>
        private void SafeExecute(SQLiteConnectionWithLock conn, String sql)
        {
            try
            {
                conn.Execute(sql);
            }
            catch (Exception)
            {
                // just for one column, to SQLite ther is no "add if not exist"
            }
        }

        /// <summary>
        /// Creates the table mapped from TTable. Any exception is swallowed, so one failing table
        /// does not stop the rest of the schema upgrade.
        /// </summary>
        private void SafeCreateTable<TTable>(SQLiteConnectionWithLock conn)
        {
            try
            {
                conn.CreateTable<TTable>();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops the table mapped from TTable and ignores errors, which lets the version 3 step run
        /// on databases that never had those tables.
        /// </summary>
        private void SafeDropTable<TTable>(SQLiteConnectionWithLock conn)
        {
            try
            {
                conn.DropTable<TTable>();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the configuration by primary key. It does not refresh the cached Configuration
        /// property unless the caller passes that same object.
        /// </summary>
        public Task UpdateConfiguration(Configuration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");
            return this.connection.UpdateAsync(configuration);
        }

        /// <summary>
        /// A null handle is replaced with a new GUID string. New plants start as ACTIVE, role TECH
        /// and dirty, so they show up in ListPlants(true) right away.
        /// </summary>
        public async Task<Plant> CreatePlant(String handle, String name = null)
        {
            var plant = new Plant()
            {
                Handle = handle ?? Guid.NewGuid().ToString(),
                Name = name,
                IsDirty = true,
                Status = "ACTIVE",
                Role = "TECH",
                LastSave = DateTime.UtcNow,
            };
            // The inserted object is returned, so the caller can read any key value the insert
            // filled in.
            await this.connection.InsertAsync(plant);
            return plant;        
        }

        /// <summary>
        /// Returns null when no plant has that id. The row is returned even if its Status is
        /// DELETED.
        /// </summary>
        public Task<Plant> LoadPlant(int id)
        {
            return this.connection.Table<Plant>().Where(x => x.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Looks up by handle, returns the first match or null, and includes plants marked DELETED.
        /// </summary>
        public Task<Plant> LoadPlant(String handle)
        {
            return this.connection.Table<Plant>().Where(x => x.Handle == handle).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Stamps LastSave in UTC before writing, so every update moves the plant's save time
        /// forward.
        /// </summary>
        public async Task UpdatePlant(Plant plant)
        {
            if (plant == null)
                throw new ArgumentNullException("plant");
            plant.LastSave = DateTime.UtcNow;
            await this.connection.UpdateAsync(plant);
        }

        /// <summary>
        /// Removes everything that hangs off the plant, then soft-deletes the plant row itself.
        /// Keys and scenarios are deleted first because their subquery finds device handles through
        /// the devices table. If devices were deleted first, that subquery would match nothing and
        /// those rows would be left behind.
        /// </summary>
        public async Task DeletePlant(Plant plant)
        {
            if (plant == null)
                throw new ArgumentNullException("plant");
            await connection.ExecuteAsync(
                "DELETE FROM keys WHERE device_handle IN (SELECT handle FROM devices WHERE plant_handle = ?)", 
                plant.Handle);
            await connection.ExecuteAsync(
                "DELETE FROM scenarios WHERE device_handle IN (SELECT handle FROM devices WHERE plant_handle = ?)", 
                plant.Handle);
            await connection.ExecuteAsync(
                "DELETE FROM virtual_buttons WHERE plant_handle = ?", 
                plant.Handle);
            await connection.ExecuteAsync(
                "DELETE FROM device_buttons WHERE plant_handle = ?", 
                plant.Handle);
            await connection.ExecuteAsync(
                "DELETE FROM devices WHERE plant_handle = ?", 
                plant.Handle);

            // The plant row stays in the table with Status DELETED. ListPlants hides it, but
            // GetPlantsCount and LoadPlant still see it.
            plant.Status = "DELETED";
            await connection.UpdateAsync(plant);
        }

        /// <summary>
        /// Deleted plants are filtered out in SQL, ordered by name and then handle so equal names
        /// keep a stable order. The dirty filter runs in memory afterwards.
        /// </summary>
        public async Task<List<Plant>> ListPlants(Boolean dirtyOnly = false)
        {
            var items = await this.connection.Table<Plant>()
                .Where(x => x.Status != "DELETED")
                .OrderBy(x => x.Name).ThenBy(x => x.Handle).ToListAsync();
            if (dirtyOnly)
                items = items.Where(x => x.IsDirty).ToList();
            return items;
        }

        /// <summary>
        /// Counts every plant row, including those marked DELETED.
        /// </summary>
        public Task<int> GetPlantsCount()
        {
            return this.connection.Table<Plant>().CountAsync();
        }

        /// <summary>
        /// Flags the plant as dirty and stamps it. An unknown handle is a silent no-op.
        /// </summary>
        public async Task MarkPlantForSync(String handle)
        {
            if (handle == null)
                throw new ArgumentNullException("handle");
            var plant = await LoadPlant(handle);
            if (plant != null)
            {
                plant.IsDirty = true;
                plant.LastSave = DateTime.UtcNow;
                await this.connection.UpdateAsync(plant);
            }
        }

        /// <summary>
        /// All three values are required. The shared record links a share handle to a plant handle
        /// and stores the plant name alongside it.
        /// </summary>
        public async Task<PlantShared> CreatePlantShared(String handle, String plantHandle, String plantName)
        {
            if (handle == null)
                throw new ArgumentNullException("handle");
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (plantName == null)
                throw new ArgumentNullException("plantName");
            var instance = new PlantShared
            {
                Handle = handle,
                PlantHandle = plantHandle,
                PlantName = plantName,
            };
            await this.connection.InsertAsync(instance);
            return instance;
        }

        /// <summary>
        /// Returns the first row with that id, or null.
        /// </summary>
        public Task<PlantShared> LoadPlantShared(int id)
        {
            return this.connection.Table<PlantShared>().Where(x => x.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the first row with that handle, or null.
        /// </summary>
        public Task<PlantShared> LoadPlantShared(String handle)
        {
            return this.connection.Table<PlantShared>().Where(x => x.Handle == handle).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Writes the whole record by primary key. Unlike the plant and device updates, it does not
        /// touch any timestamp.
        /// </summary>
        public async Task UpdatePlantShared(PlantShared plantShared)
        {
            if (plantShared == null)
                throw new ArgumentNullException("plantShared");
            await this.connection.UpdateAsync(plantShared);
        }

        /// <summary>
        /// Deletes by the object's primary key, so the passed instance needs the Id it was loaded
        /// with.
        /// </summary>
        public async Task DeletePlantShared(PlantShared plantShared)
        {
            if (plantShared == null)
                throw new ArgumentNullException("plantShared");
            await this.connection.DeleteAsync(plantShared);
        }

        /// <summary>
        /// Removes every share row for one plant in a single statement. No rows matching is not an
        /// error.
        /// </summary>
        public async Task DeletePlantsSharedByPlant(String plantHandle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            await this.connection.ExecuteAsync(
                "DELETE FROM plants_shared WHERE plant_handle = ?", 
                plantHandle);
        }

        /// <summary>
        /// Ordered by SharedOn, so the earliest share comes first.
        /// </summary>
        public async Task<List<PlantShared>> ListPlantsShared(String plantHandle)
        {
            return await this.connection.Table<PlantShared>()
                .Where(x => x.PlantHandle == plantHandle)
                .OrderBy(x => x.SharedOn).ToListAsync();
        }

        /// <summary>
        /// Creates a device row holding only its plant handle and its own handle. Every other field
        /// keeps its default until it is updated.
        /// </summary>
        public async Task<Device> CreateDevice(String planthandle, String handle)
        {
            if (planthandle == null)
                throw new ArgumentNullException("planthandle");
            if (handle == null)
                throw new ArgumentNullException("handle");
            var device = new Device
            {
                PlantHandle = planthandle,
                Handle = handle,
            };
            await this.connection.InsertAsync(device);
            return device;
        }

        /// <summary>
        /// Returns the first device with that handle, or null.
        /// </summary>
        public async Task<Device> LoadDevice(String handle)
        {
            if (handle == null)
                throw new ArgumentNullException("handle");
            return await this.connection.Table<Device>()
                .Where(x => x.Handle == handle)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// An address is unique only within a plant, so the lookup matches both the address and the
        /// plant handle.
        /// </summary>
        public async Task<Device> LoadDeviceByAddress(String plantHandle, String address)
        {
            if (address == null)
                throw new ArgumentNullException("address");
            return await this.connection.Table<Device>()
                .Where(x => x.Address == address && x.PlantHandle == plantHandle)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Builds a new Device from the template's fields and does not copy its Id. The template's
        /// plant handle takes precedence over the parameter, and the name is trimmed. A transient
        /// device gets no handle and is not inserted, so the caller gets an unsaved object back.
        /// Otherwise the template handle is kept, or a new GUID is used if it is null.
        /// </summary>
        public async Task<Device> CreateDevice(Device data, String plantHandle = null, Boolean isTransient = false)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            var instance = new Device
            {
                PlantHandle = data.PlantHandle ?? plantHandle,
                Tag = data.Tag,
                DeviceId = data.DeviceId,
                Address = data.Address,
                Name = data.Name != null ? data.Name.Trim() : data.Name,
                Pin = data.Pin,
                Data = data.Data,
                Configuration = data.Configuration,
                FirmwareVersion = data.FirmwareVersion,
                LastSave = DateTime.UtcNow,
            };
            if (!isTransient)
            {
                instance.Handle = data.Handle ?? Guid.NewGuid().ToString();
                await this.connection.InsertAsync(instance);
            }
            return instance;
        }

        /// <summary>
        /// Returns the device with that numeric id, or null.
        /// </summary>
        public Task<Device> LoadDevice(int id)
        {
            return this.connection.Table<Device>().Where(x => x.Id == id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Loads by id so the device handle is available. It then deletes keys that belong to the
        /// device, keys that use it as a Finder button (device_button_handle), and its scenarios,
        /// and finally the device row. An unknown id does nothing.
        /// </summary>
        public async Task DeleteDevice(int id)
        {
            var device = await LoadDevice(id);
            if (device != null)
            {
                await this.connection.ExecuteAsync(
                    "DELETE FROM keys WHERE device_handle = ?", 
                    device.Handle);
                await this.connection.ExecuteAsync(
                    "DELETE FROM keys WHERE device_button_handle = ?",
                    device.Handle);
                await this.connection.ExecuteAsync(
                    "DELETE FROM scenarios WHERE device_handle = ?", 
                    device.Handle);
                await this.connection.DeleteAsync(device);
            }
        }

        /// <summary>
        /// Builds a quoted SQL list from the handles. Single quotes are doubled and null becomes an
        /// empty string, so ["a", "b'c", null] becomes 'a','b''c',''. An empty array gives an empty
        /// list, and no statement is run. Keys and scenarios are removed before the devices
        /// themselves.
        /// </summary>
        public async Task DeleteDevicesIn(String plantHandle, String[] handles)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handles == null)
                throw new ArgumentNullException("handles");
            var items = String.Join(",", handles.Select(x => "'" + (x ?? String.Empty).Replace("'", "''") + "'")).Trim();
            if (items.Length > 0)
            {
                await this.connection.ExecuteAsync(
                    "DELETE FROM keys WHERE device_handle IN (" + items + ")");
                await this.connection.ExecuteAsync(
                    "DELETE FROM scenarios WHERE device_handle IN (" + items + ")");
                await this.connection.ExecuteAsync(
                    "DELETE FROM devices WHERE handle IN (" + items + ")");
            }
        }

        /// <summary>
        /// Fetches all devices of the plant and filters them in memory. It selects devices that
        /// have no configuration and whose tag DeviceInfo puts in the 13xx or 15xx family, then
        /// deletes them with their keys and scenarios.
        /// </summary>
        public async Task DeleteUnconfiguredDevices(String plantHandle)
        {
            var all = await this.connection.Table<Device>()
                .Where(x => x.PlantHandle == plantHandle).ToListAsync();
            var handles = all.Where(
                x => x.Configuration == null && 
                (DeviceInfo.Is13xxFamilyTag(x.Tag) || DeviceInfo.Is15xxFamilyTag(x.Tag))
                ).Select(x => x.Handle).ToArray();
            await DeleteDevicesIn(plantHandle, handles);
        }

        /// <summary>
        /// Stamps LastSave in UTC and writes the whole device by primary key.
        /// </summary>
        public async Task UpdateDevice(Device device)
        {
            if (device == null)
                throw new ArgumentNullException("device");
            device.LastSave = DateTime.UtcNow;
            await this.connection.UpdateAsync(device);
        }

        /// <summary>
        /// Devices are ordered by name. For each device that DeviceInfo treats as a Finder button,
        /// DeviceCount is filled with the number of keys naming it as their button. This runs one
        /// count query per such device.
        /// </summary>
        public async Task<List<Device>> ListDevicesByPlant(String plantHandle)
        {
            var items = await this.connection.Table<Device>()
                .Where(x => x.PlantHandle == plantHandle)
                .OrderBy(x => x.Name).ToListAsync();
            foreach (var item in items)
            {
                if (DeviceInfo.IsFinderButton(item.Tag))
                {
                    item.DeviceCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT count(*) FROM keys WHERE device_button_handle = ?",
                    item.Handle);
                }
            }
            return items;
        }

        /// <summary>
        /// Returns one (button device, key) pair per key on the given device and channel. A button
        /// linked by two keys therefore appears twice. The first query finds the distinct button
        /// devices, ordered by name. The second query gets each button's keys, filtered again by
        /// device and channel.
        /// </summary>
        public async Task<List<Tuple<Device, Key>>> ListFinderButtonsByDevice(String devicehandle, int channel)
        {
            if (devicehandle == null)
                throw new ArgumentNullException("devicehandle");
            var result = new List<Tuple<Device, Key>>();
            var buttons = await connection.QueryAsync<Device>(@"
                SELECT DISTINCT B.* 
                  FROM devices B
                       INNER JOIN keys K ON (K.device_button_handle = B.handle)
                 WHERE K.device_handle = ?
                   AND K.channel = ?
                 ORDER BY B.name",
                 devicehandle, channel);
            foreach (var button in buttons)
            {
                var keys = await connection.QueryAsync<Key>(@"
                    SELECT K.* 
                      FROM keys K
                     WHERE K.device_handle = ?
                       AND K.channel = ?
                       AND K.device_button_handle = ?", 
                    devicehandle, channel, button.Handle);
                foreach (var key in keys)
                {
                    result.Add(Tuple.Create(button, key));
                }
            }
            return result;
        }

        /// <summary>
        /// The lowercase k refers to the same alias as K, because SQLite identifiers are
        /// case-insensitive. The join counts key rows, so the result equals the number of pairs
        /// ListFinderButtonsByDevice returns, not the number of distinct buttons.
        /// </summary>
        public Task<int> GetFinderButtonsByDeviceCount(String devicehandle, int channel)
        {
            if (devicehandle == null)
                throw new ArgumentNullException("devicehandle");
            return connection.ExecuteScalarAsync<int>(@"
                SELECT count(*)
                  FROM devices B
                       INNER JOIN keys K ON (k.device_button_handle = B.handle)
                 WHERE K.device_handle = ?
                   AND K.channel = ?",
                 devicehandle, channel);
        }

        /// <summary>
        /// Creates a standalone EnOcean button with a fresh GUID handle and type TypeEnocean4. The
        /// data string is required, while plantHandle is stored as given, null included.
        /// </summary>
        public async Task<DeviceButton> CreateEnoceanButton(String data, String name, String plantHandle)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            var instance = new DeviceButton
            {
                Handle = Guid.NewGuid().ToString(),
                PlantHandle = plantHandle,
                Type = DeviceButton.TypeEnocean4,
                Name = name,
                Data = data,
                LastSave = DateTime.UtcNow,
            };
            await connection.InsertAsync(instance);
            return instance;
        }

        /// <summary>
        /// Inserts a bare button row holding only its handle and plant handle.
        /// </summary>
        public async Task<DeviceButton> CreateDeviceButton(String plantHandle, String handle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handle == null)
                throw new ArgumentNullException("handle");
            var deviceButton = new DeviceButton
            {
                Handle = handle,
                PlantHandle = plantHandle
            };
            await this.connection.InsertAsync(deviceButton);
            return deviceButton;
        }

        /// <summary>
        /// Removes only the button row, matched on the _id column. Keys that still name its handle
        /// are left as they are.
        /// </summary>
        public Task DeleteDeviceButton(int id)
        {
            return this.connection.ExecuteAsync("DELETE FROM device_buttons WHERE _id = ?", id);
        }

        /// <summary>
        /// Uses the same quoting as DeleteDevicesIn and deletes only button rows, not their keys.
        /// An empty handle array runs no statement.
        /// </summary>
        public async Task DeleteDeviceButtonsIn(String plantHandle, String[] handles)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handles == null)
                throw new ArgumentNullException("handles");

            var items = String.Join(",", handles.Select(x => "'" + (x ?? String.Empty).Replace("'", "''") + "'")).Trim();
            if (items.Length > 0)
            {
                await this.connection.ExecuteAsync(
                    "DELETE FROM device_buttons WHERE handle IN (" + items + ")");
            }
        }

        /// <summary>
        /// Returns the button with that id, or null.
        /// </summary>
        public Task<DeviceButton> LoadDeviceButton(int id)
        {
            return this.connection.Table<DeviceButton>().Where(x => x.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the button with that handle, or null. LoadScenarioInfo uses it to resolve an
        /// EnOcean key's button.
        /// </summary>
        public Task<DeviceButton> LoadDeviceButton(String handle)
        {
            return this.connection.Table<DeviceButton>().Where(x => x.Handle == handle).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Finds a button within a plant by its data string, for example to see whether a button
        /// has already been registered there.
        /// </summary>
        public Task<DeviceButton> LoadDeviceButtonByPlantAndData(String plantHandle, String data)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (data == null)
                throw new ArgumentNullException("data");
            return this.connection.Table<DeviceButton>()
                .Where(x => x.PlantHandle == plantHandle && x.Data == data).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Stamps LastSave in UTC, then writes the whole row.
        /// </summary>
        public async Task UpdateDeviceButton(DeviceButton button)
        {
            if (button == null)
                throw new ArgumentNullException("button");
            button.LastSave = DateTime.UtcNow;
            await this.connection.UpdateAsync(button);
        }

        /// <summary>
        /// Buttons are ordered by name. Each one gets DeviceCount set to the number of keys of any
        /// type that reference it, using one query per button.
        /// </summary>
        public async Task<List<DeviceButton>> ListDeviceButtonsByPlant(String plantHandle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            var items = await this.connection.Table<DeviceButton>()
                .Where(x => x.PlantHandle == plantHandle)
                .OrderBy(x => x.Name).ToListAsync();
            foreach (var item in items)
            {
                item.DeviceCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT count(*) FROM keys WHERE device_button_handle = ?", 
                    item.Handle);
            }
            return items;
        }

        /// <summary>
        /// Finds the distinct buttons linked by keys to this device and channel. It then re-reads
        /// each button's keys through ListKeysByDeviceButton, which returns only TypeEnocean keys,
        /// and keeps those for this device and channel. The result has one (button, key) pair per
        /// surviving key.
        /// </summary>
        public async Task<List<Tuple<DeviceButton, Key>>> ListDeviceButtonsByDevice(String devicehandle, int channel)
        {
            if (devicehandle == null)
                throw new ArgumentNullException("devicehandle");
            var result = new List<Tuple<DeviceButton, Key>>();
            var buttons = await connection.QueryAsync<DeviceButton>(@"
                SELECT DISTINCT B.* 
                  FROM device_buttons B
                       INNER JOIN keys K ON (K.device_button_handle = B.handle)
                 WHERE K.device_handle = ?
                   AND K.channel = ?
                 ORDER BY B.name",
                 devicehandle, channel);
            foreach (var button in buttons)
            {
                var keys = await ListKeysByDeviceButton(button.Handle);
                foreach (var key in keys)
                {
                    if (key.Channel == channel && key.DeviceHandle == devicehandle)
                    {
                        result.Add(Tuple.Create(button, key));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Counts the buttons stored under a plant.
        /// </summary>
        public Task<int> GetDeviceButtonsByPlantCount(String plantHandle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            return this.connection.Table<DeviceButton>()
                .Where(x => x.PlantHandle == plantHandle).CountAsync();
        }

        /// <summary>
        /// Counts joined key rows for the device and channel, with no filter on key type. As above,
        /// k and K are the same alias.
        /// </summary>
        public Task<int> GetDeviceButtonsByDeviceCount(String devicehandle, int channel)
        {
            if (devicehandle == null)
                throw new ArgumentNullException("devicehandle");
            return connection.ExecuteScalarAsync<int>(@"
                SELECT count(*)
                  FROM device_buttons B
                       INNER JOIN keys K ON (k.device_button_handle = B.handle)
                 WHERE K.device_handle = ?
                   AND K.channel = ?", 
                 devicehandle, channel);
        }

        /// <summary>
        /// Returns the smallest positive index not used by the given keys. Only indices below the
        /// current maximum are scanned, because the maximum is known to be taken. With indices {1,
        /// 2, 4} the result is 3. With {1, 2, 3} it is 4, and with no keys it is 1. Duplicates have
        /// no effect, and zero or negative indices are never returned.
        /// </summary>
        public int GetDeviceButtonsFreeIndexByDevice(IEnumerable<Key> keys)
        {
            if (keys == null)
                throw new ArgumentNullException("keys");
            var indices = keys.Select(x => x.Index).ToArray();
            var max = indices.Length == 0 ? 0 : indices.Max();
            for (var i = 1; i < max; ++i)
            {
                if (!indices.Contains(i))
                    return i;
            }
            return max + 1;
        }

        /// <summary>
        /// Merges the keys behind both kinds of button on this device and channel, so the new index
        /// avoids any index used by either EnOcean buttons or Finder buttons.
        /// </summary>
        public async Task<int> GetButtonsFreeIndexByDevice(String deviceHandle, int channel)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            var deviceButtons = await ListDeviceButtonsByDevice(deviceHandle, channel);
            var finderButtons = await ListFinderButtonsByDevice(deviceHandle, channel);
            return GetDeviceButtonsFreeIndexByDevice(deviceButtons.Select(x => x.Item2).Concat(finderButtons.Select(x => x.Item2)));
        }

        /// <summary>
        /// Inserts a bare virtual button holding only its handle and plant handle. It gets no
        /// secret or type.
        /// </summary>
        public async Task<VirtualButton> CreateVirtualButton(String plantHandle, String handle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handle == null)
                throw new ArgumentNullException("handle");
            var virtualButton = new VirtualButton
            {
                Handle = handle,
                PlantHandle = plantHandle,
            };
            await this.connection.InsertAsync(virtualButton);
            return virtualButton;
        }

        /// <summary>
        /// Creates a scenario-type virtual button with a fresh GUID handle and a 16-byte secret
        /// from the random field. The name may be null.
        /// </summary>
        public async Task<VirtualButton> CreateVirtualButtonWithName(String plantHandle, String name)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            var secret = new byte[16];
            random.NextBytes(secret);
            var instance = new VirtualButton
            {
                Handle = Guid.NewGuid().ToString(),
                PlantHandle = plantHandle,
                Type = VirtualButton.TypeScenario,
                Name = name,
                Secret = secret,
                LastSave = DateTime.UtcNow,
            };
            await connection.InsertAsync(instance);
            return instance;
        }

        /// <summary>
        /// Deletes the keys that reference the virtual button, then the button. An unknown id does
        /// nothing.
        /// </summary>
        public async Task DeleteVirtualButton(int id)
        {
            var virtualButton = await LoadVirtualButton(id);
            if (virtualButton != null)
            {
                await connection.ExecuteAsync(
                    "DELETE FROM keys WHERE virtual_button_handle = ?", 
                    virtualButton.Handle);
                await this.connection.DeleteAsync(virtualButton);
            }
        }

        /// <summary>
        /// Uses the same quoting as DeleteDevicesIn. It removes the keys that reference the virtual
        /// buttons, then the buttons. An empty handle array runs no statement.
        /// </summary>
        public async Task DeleteVirtualButtonsIn(String plantHandle, String[] handles)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handles == null)
                throw new ArgumentNullException("handles");

            var items = String.Join(",", handles.Select(x => "'" + (x ?? String.Empty).Replace("'", "''") + "'")).Trim();
            if (items.Length > 0)
            {
                await this.connection.ExecuteAsync(
                    "DELETE FROM keys WHERE virtual_button_handle IN (" + items + ")");
                await this.connection.ExecuteAsync(
                    "DELETE FROM virtual_buttons WHERE handle IN (" + items + ")");
            }
        }

        /// <summary>
        /// Returns the virtual button with that id, or null.
        /// </summary>
        public Task<VirtualButton> LoadVirtualButton(int id)
        {
            return this.connection.Table<VirtualButton>().Where(x => x.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the virtual button with that handle, or null. UpdateKeyCounter and
        /// LoadScenarioInfo reach virtual buttons this way.
        /// </summary>
        public Task<VirtualButton> LoadVirtualButton(String handle)
        {
            return this.connection.Table<VirtualButton>().Where(x => x.Handle == handle).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Virtual buttons are ordered by name. DeviceCount is filled with the number of keys
        /// referencing each one, using one query per button.
        /// </summary>
        public async Task<List<VirtualButton>> ListVirtualButtonsByPlant(String plantHandle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            var items = await this.connection.Table<VirtualButton>()
                .Where(x => x.PlantHandle == plantHandle)
                .OrderBy(x => x.Name).ToListAsync();
            foreach (var item in items)
            {
                item.DeviceCount = await connection.ExecuteScalarAsync<int>(@"
                    SELECT count(*) FROM keys WHERE virtual_button_handle = ?", 
                    item.Handle);
            }
            return items;
        }

        /// <summary>
        /// Writes the row by primary key and leaves LastSave as it is.
        /// </summary>
        public async Task UpdateVirtualButton(VirtualButton virtualButton)
        {
            if (virtualButton == null)
                throw new ArgumentNullException("virtualButton");
            await this.connection.UpdateAsync(virtualButton);
        }

        /// <summary>
        /// Inserts a key holding only a handle. It has no type, device or secret.
        /// </summary>
        public async Task<Key> CreateKey(String handle)
        {
            if (handle == null)
                throw new ArgumentNullException("handle");
            var key = new Key { Handle = handle };
            await this.connection.InsertAsync(key);
            return key;
        }

        /// <summary>
        /// Only keys whose device_handle matches a device of the plant are returned. Keys with no
        /// device are left out by the inner join.
        /// </summary>
        public async Task<List<Key>> ListKeysByPlant(String plantHandle)
        {
            return await this.connection.QueryAsync<Key>(@"
                    SELECT K.* 
                      FROM keys K 
                           INNER JOIN devices D ON (K.device_handle = D.handle)
                     WHERE D.plant_handle = ?", plantHandle);
        }

        /// <summary>
        /// Returns only TypeEnocean keys for the button. ListDeviceButtonsByDevice depends on this
        /// filter.
        /// </summary>
        public async Task<List<Key>> ListKeysByDeviceButton(String deviceButtonHandle)
        {
            return await this.connection.Table<Key>()
                .Where(x => x.DeviceButtonHandle == deviceButtonHandle && x.Type == Key.TypeEnocean)
                .ToListAsync();
        }

        /// <summary>
        /// Returns the key with that id, or null.
        /// </summary>
        public async Task<Key> LoadKey(int id)
        {
            return await this.connection.Table<Key>().Where(x => x.Id == id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns the key with that handle, or null.
        /// </summary>
        public async Task<Key> LoadKey(String handle)
        {
            if (handle == null)
                throw new ArgumentNullException("handle");
            return await this.connection.Table<Key>().Where(x => x.Handle == handle).FirstOrDefaultAsync();
        }

        /// <summary>
        /// A null keyHandle makes the handle test always true, so the first key of that device and
        /// type is returned. Otherwise the handle must match as well.
        /// </summary>
        private Task<Key> LoadKeyByDevice(String deviceHandle, String type, String keyHandle)
        {
            return connection.Table<Key>().Where(x =>
                x.DeviceHandle == deviceHandle && x.Type == type && ((keyHandle == null) || (x.Handle == keyHandle))).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Passes a null key handle, so it returns any one key of that type on the device, or null.
        /// </summary>
        public Task<Key> LoadKeyByDevice(String deviceHandle, String type)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            return LoadKeyByDevice(deviceHandle, type, null);
        }

        /// <summary>
        /// Picks the key of a given type at a specific index on the device. This is the index that
        /// GetDeviceButtonsFreeIndexByDevice hands out.
        /// </summary>
        public async Task<Key> LoadKeyByDevice(String deviceHandle, String type, int index)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            return await connection.Table<Key>().Where(x =>
                x.DeviceHandle == deviceHandle && x.Type == type && x.Index == index).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Returns every key of the given type on the device. The type == null test can never
        /// match, because a null type has already been rejected above.
        /// </summary>
        public async Task<IList<Key>> LoadKeysByDevice(String deviceHandle, String type)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            return await connection.Table<Key>().Where(x =>
                x.DeviceHandle == deviceHandle && (x.Type == type || type == null)).ToListAsync();
        }

        /// <summary>
        /// Returns the first key of that type attached to the scenario. Scenario code calls it once
        /// for each key role: EnOcean, Finder button and scenario.
        /// </summary>
        public Task<Key> LoadKeyByScenario(String scenarioHandle, String type)
        {
            if (scenarioHandle == null)
                throw new ArgumentNullException("scenarioHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            return this.connection.Table<Key>().Where(x =>
                x.ScenarioHandle == scenarioHandle && x.Type == type).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Draws a 16-byte secret from the random field and delegates to CreateKey. The configure
        /// callback can set further fields before the insert.
        /// </summary>
        public Task<Key> CreateRandomKey(String deviceHandle, String type, Action<Key> configure)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            var buffer = new byte[16];
            random.NextBytes(buffer);
            return CreateKey(deviceHandle, type, buffer, configure);
        }

        /// <summary>
        /// New keys get a GUID handle, counter 0 and the given secret. The configure callback runs
        /// before the insert, so anything it sets, even Handle or Type, is what gets stored.
        /// </summary>
        public async Task<Key> CreateKey(String deviceHandle, String type, byte[] buffer, Action<Key> configure)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            var key = new Key()
            {
                Type = type,
                Handle = Guid.NewGuid().ToString(),
                DeviceHandle = deviceHandle,
                Counter = 0,
                Secret = buffer,
                LastSave = DateTime.UtcNow,
            };
            if (configure != null)
                configure(key);
            await this.connection.InsertAsync(key);
            return key;
        }

        /// <summary>
        /// Returns an existing key of this type on the device, matched on keyHandle when one is
        /// given, and leaves it unchanged. If none is found, it creates a key with a random secret
        /// and the given button handle. The new key gets a fresh GUID handle, not keyHandle.
        /// </summary>
        public async Task<Key> LoadOrCreateKeyByDevice(String deviceHandle, String type, String keyHandle, String deviceButtonHandle)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            var instance = await LoadKeyByDevice(deviceHandle, type, keyHandle);
            if (instance == null)
            {
                var buffer = new byte[16];
                random.NextBytes(buffer);
                instance = await CreateKey(deviceHandle, type, buffer, x => { x.DeviceButtonHandle = deviceButtonHandle; });
            }
            return instance;
        }

        /// <summary>
        /// Writes the whole key by primary key and leaves LastSave as it is.
        /// </summary>
        public async Task UpdateKey(Key key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            await this.connection.UpdateAsync(key);
        }

        /// <summary>
        /// Returns the counter value from before the increment. For scenario keys, the counter
        /// lives on the linked virtual button. For other keys, it is re-read from the database
        /// instead of taken from the object. The new value is the old one plus one, raised so its
        /// low byte stays between 128 and 255. For example, 0 becomes 1 and then 129, 129 becomes
        /// 130, and 255 becomes 256 and then 384.
        /// </summary>
        public async Task<int> UpdateKeyCounter(Key key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            var counter = 0;
            VirtualButton virtualButton = null;
            var oldValue = 0;
            if (key.Type == Key.TypeScenario)
            {
                virtualButton = await LoadVirtualButton(key.VirtualButtonHandle);
                oldValue = virtualButton.Counter;
            }
            else
            {
                oldValue = await connection.ExecuteScalarAsync<int>("SELECT counter from keys WHERE _id = ?", key.Id);
            }
            counter = oldValue + 1;
            // counter % 256 is the low byte. Adding 128 moves any value in 0–127 into the upper
            // half and leaves the higher bytes as they are.
            if (counter % 256 < 128)
            {
                counter += 128;
            }
            if (key.Type == Key.TypeScenario)
            {
                virtualButton.Counter = counter;
                await this.connection.UpdateAsync(virtualButton);
                // The flag bit 0x02000000 is ORed into the key object's Counter only. The key row
                // is not written back, and the stored virtual button counter stays without the
                // bit.
                key.Counter = counter | 0x02000000;
            }
            else
            {
                key.Counter = counter;
                await this.connection.UpdateAsync(key);
            }
            return oldValue;
        }

        /// <summary>
        /// Checks whether the device has any key of type TypeMaster. A null handle throws
        /// ArgumentNullException through LoadKeyByDevice.
        /// </summary>
        public async Task<Boolean> HasMasterKey(String deviceHandle)
        {
            var key = await LoadKeyByDevice(deviceHandle, Key.TypeMaster);
            return key != null;
        }

        /// <summary>
        /// Deletes one key row by its _id column. No other table is touched.
        /// </summary>
        public Task DeleteKey(int id)
        {
            return connection.ExecuteAsync(
                "DELETE FROM keys WHERE _id = ?", id);
        }

        /// <summary>
        /// Uses the same quoting as DeleteDevicesIn and deletes only key rows. An empty handle
        /// array runs no statement.
        /// </summary>
        public async Task DeleteKeysIn(String plantHandle, String[] handles)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handles == null)
                throw new ArgumentNullException("handles");
            var items = String.Join(",", handles.Select(x => "'" + (x ?? String.Empty).Replace("'", "''") + "'")).Trim();
            if (items.Length > 0)
            {
                await this.connection.ExecuteAsync(
                    "DELETE FROM keys WHERE handle IN (" + items + ")");
            }
        }

        /// <summary>
        /// Removes every key of one type from a device, for example before new keys of that type
        /// are generated.
        /// </summary>
        public Task DeleteKeys(String deviceHandle, String type)
        {
            if (deviceHandle == null)
                throw new ArgumentNullException("deviceHandle");
            if (type == null)
                throw new ArgumentNullException("type");
            return this.connection.ExecuteAsync(
                "DELETE FROM keys WHERE device_handle = ? AND type = ?", deviceHandle, type);
        }

        /// <summary>
        /// Deletes at most one button key, taking the EnOcean key if present and otherwise the
        /// Finder-button key. It also deletes at most one scenario key, then the scenario row. An
        /// unknown id does nothing.
        /// </summary>
        public async Task DeleteScenario(int id)
        {
            var scenario = await this.connection.Table<Scenario>().Where(x => x.Id == id).FirstOrDefaultAsync();
            if (scenario != null)
            {
                var buttonKey = await LoadKeyByScenario(scenario.Handle, Key.TypeEnocean);
                if (buttonKey == null)
                {
                    buttonKey = await LoadKeyByScenario(scenario.Handle, Key.TypeFinderButton);
                }
                if (buttonKey != null)
                {
                    await this.connection.DeleteAsync(buttonKey);
                }
                var virtualButtonKey = await LoadKeyByScenario(scenario.Handle, Key.TypeScenario);
                if (virtualButtonKey != null)
                {
                    await this.connection.DeleteAsync(virtualButtonKey);
                }
                await this.connection.DeleteAsync(scenario);
            }
        }

        /// <summary>
        /// Uses the same quoting as DeleteDevicesIn. Keys are matched on scenario_handle before the
        /// scenarios are removed. An empty handle array runs no statement.
        /// </summary>
        public async Task DeleteScenariosIn(String plantHandle, String[] handles)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handles == null)
                throw new ArgumentNullException("handles");

            var items = String.Join(",", handles.Select(x => "'" + (x ?? String.Empty).Replace("'", "''") + "'")).Trim();
            if (items.Length > 0)
            {
                await this.connection.ExecuteAsync(
                    "DELETE FROM keys WHERE scenario_handle IN (" + items + ")");
                await this.connection.ExecuteAsync(
                    "DELETE FROM scenarios WHERE handle IN (" + items + ")");
            }
        }

        /// <summary>
        /// Only an exact single match is loaded with its keys and buttons. If no scenario or more
        /// than one has that device and index, an unsaved placeholder with just the index and
        /// device handle is returned. Its Handle is null and it has no keys.
        /// </summary>
        public async Task<ScenarioInfo> LoadScenarioByDeviceAndIndex(String deviceHandle, int index)
        {
            var items = await this.connection.Table<Scenario>().Where(x =>
                x.DeviceHandle == deviceHandle && x.Index == index).ToListAsync();
            if (items.Count == 1)
            {
                var scenario = items[0];
                return await LoadScenarioInfo(scenario);
            }
            return new ScenarioInfo
            {
                Scenario = new Scenario
                { 
                    Index = index,
                    DeviceHandle = deviceHandle,
                },
            };
        }

        /// <summary>
        /// Scenarios are reached through their device. A scenario whose device_handle matches no
        /// device in the plant is left out.
        /// </summary>
        public async Task<List<Scenario>> ListScenariosByPlant(String plantHandle)
        {
            return await connection.QueryAsync<Scenario>(@"
                    SELECT S.* 
                      FROM scenarios S 
                           INNER JOIN devices D ON (S.device_handle = D.handle)
                     WHERE D.plant_handle = ?", plantHandle);
        }

        /// <summary>
        /// When scenariosCount is positive, the result has exactly that many entries, for indices 1
        /// to scenariosCount, with placeholders filling the gaps. For example, count 3 with stored
        /// indices 1, 3 and 5 gives [info for 1, placeholder 2, info for 3], and index 5 is
        /// dropped. When it is zero or less, every stored scenario is returned in index order.
        /// </summary>
        public async Task<List<ScenarioInfo>> ListScenariosByDeviceHandle(String deviceHandle, int scenariosCount = 0)
        {
            var result = new List<ScenarioInfo>();
            var items = await this.connection.Table<Scenario>()
                .Where(x => x.DeviceHandle == deviceHandle)
                .OrderBy(x => x.Index).ToListAsync();
            if (scenariosCount > 0)
            {
                for (var i = 1; i <= scenariosCount; ++i)
                {
                    // If two stored scenarios share an index, FirstOrDefault takes the first in
                    // index order and the other is not returned.
                    var scenario = items.FirstOrDefault(x => x.Index == i);
                    if (scenario != null)
                    {
                        result.Add(await LoadScenarioInfo(scenario));
                    }
                    else
                    {
                        result.Add(new ScenarioInfo
                        {
                            Scenario = new Scenario
                            { 
                                Index = i,
                                DeviceHandle = deviceHandle,
                            },
                        });
                    }
                }
            }
            else
            {
                foreach (var scenario in items)
                {
                    result.Add(await LoadScenarioInfo(scenario));
                }
            }
            return result;
        }

        /// <summary>
        /// Resolves the scenario's linked objects. An EnOcean key maps to a DeviceButton row.
        /// Failing that, a Finder-button key maps to a Device, found through its DeviceButtonHandle
        /// and converted by DeviceButton.FromFinderButton. A scenario-type key maps to its virtual
        /// button. Any link may come back null.
        /// </summary>
        private async Task<ScenarioInfo> LoadScenarioInfo(Scenario scenario)
        {
            DeviceButton button = null;
            var buttonKey = await LoadKeyByScenario(scenario.Handle, Key.TypeEnocean);
            if (buttonKey != null)
            {
                button = await LoadDeviceButton(buttonKey.DeviceButtonHandle);
            }
            else
            {
                buttonKey = await LoadKeyByScenario(scenario.Handle, Key.TypeFinderButton);
                if (buttonKey != null)
                {
                    // For Finder-button keys, DeviceButtonHandle holds a device handle, so the
                    // device table is searched, not device_buttons.
                    button = DeviceButton.FromFinderButton(await LoadDevice(buttonKey.DeviceButtonHandle));
                }
            }
            VirtualButton virtualButton = null;
            var virtualButtonKey = await LoadKeyByScenario(scenario.Handle, Key.TypeScenario);
            if (virtualButtonKey != null)
            {
                virtualButton = await LoadVirtualButton(virtualButtonKey.VirtualButtonHandle);
            }
            return new ScenarioInfo
            {
                Scenario = scenario,
                Button = button,
                ButtonKey = buttonKey,
                VirtualButton = virtualButton,
                VirtualButtonKey = virtualButtonKey,
            };
        }

        /// <summary>
        /// Saves the scenario identified by device and index, then replaces its button key and
        /// scenario key. The configuration is stored as compact JSON with null members omitted, or
        /// as null when no configuration is given. SingleOrDefault throws if more than one row
        /// shares the device and index. Timestamps here use local time.
        /// </summary>
        public async Task UpdateScenario(ScenarioInfo scenarioInfo, ScenarioConfiguration configuration)
        {
            if (scenarioInfo == null)
                throw new ArgumentNullException("scenarioInfo");
            var json = configuration != null ?
                JsonConvert.SerializeObject(configuration, Formatting.None,
                settings: new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }) : null;
            var scenario = (await connection.Table<Scenario>().Where(x =>
                x.DeviceHandle == scenarioInfo.Scenario.DeviceHandle && x.Index == scenarioInfo.Scenario.Index)
                .ToListAsync()).SingleOrDefault();
            if (scenario != null)
            {
                // An existing row takes only the name and configuration from the passed info.
                // Other fields on scenarioInfo.Scenario are not copied.
                scenario.Name = scenarioInfo.Scenario.Name;
                scenario.Configuration = json;
                scenario.LastSave = DateTime.Now;
                await connection.UpdateAsync(scenario);
            }
            else
            {
                // With no stored row, the passed Scenario object itself is inserted with a new
                // GUID handle. The caller's object therefore ends up with that handle.
                scenario = scenarioInfo.Scenario;
                scenario.Configuration = json;
                scenario.Handle = Guid.NewGuid().ToString();
                scenario.LastSave = DateTime.Now;
                await connection.InsertAsync(scenario);
            }
            //// delete existing keys
            var key = await LoadKeyByScenario(scenario.Handle, Key.TypeEnocean);
            if (key == null)
            {
                key = await LoadKeyByScenario(scenario.Handle, Key.TypeFinderButton);
            }
            if (key != null)
            {
                await connection.DeleteAsync(key);
            }
            //// save key if any
            if (scenarioInfo.ButtonKey != null)
            {
                // The key is rebound to the scenario and its device before insertion, whatever
                // handles it carried before.
                key = scenarioInfo.ButtonKey;
                key.ScenarioHandle = scenario.Handle;
                key.DeviceHandle = scenario.DeviceHandle;
                key.LastSave = DateTime.Now;
                await connection.InsertAsync(key);
            }

            // The scenario key is replaced in the same way. VirtualButtonKey is then used without
            // a null check, so callers supply it.
            key = await LoadKeyByScenario(scenario.Handle, Key.TypeScenario);
            if (key != null)
            {
                await connection.DeleteAsync(key);
            }
            key = scenarioInfo.VirtualButtonKey;
            key.ScenarioHandle = scenario.Handle;
            key.DeviceHandle = scenario.DeviceHandle;
            key.LastSave = DateTime.Now;
            await connection.InsertAsync(key);
        }

        /// <summary>
        /// Inserts a scenario holding only its handle. The plant handle must be non-null but is not
        /// stored on the row.
        /// </summary>
        public async Task<Scenario> CreateScenario(String plantHandle, String handle)
        {
            if (plantHandle == null)
                throw new ArgumentNullException("plantHandle");
            if (handle == null)
                throw new ArgumentNullException("handle");
            var scenario = new Scenario { Handle = handle };
            await connection.InsertAsync(scenario);
            return scenario;
        }

        /// <summary>
        /// Returns the scenario with that handle, or null.
        /// </summary>
        public async Task<Scenario> LoadScenario(String handle)
        {
            if (handle == null)
                throw new ArgumentNullException("handle");
            return await this.connection.Table<Scenario>().Where(x => x.Handle == handle).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Writes the scenario by primary key. Unlike the ScenarioInfo overload, it leaves keys and
        /// LastSave as they are.
        /// </summary>
        public async Task UpdateScenario(Scenario scenario)
        {
            if (scenario == null)
                throw new ArgumentNullException("scenario");
            await this.connection.UpdateAsync(scenario);
        }

        /// <summary>
        /// Blocks on .Result, unlike the async methods. Rows with the tag are ordered by name in
        /// SQL, and the user filter runs in memory. A null userId returns every user's
        /// configurations.
        /// </summary>
        public IEnumerable<DeviceConfiguration> ListDeviceConfigurations(String tag, int? userId)
        {
            return connection.Table<DeviceConfiguration>().Where(x => x.Tag == tag)
                .OrderBy(x => x.Name).ToListAsync().Result.Where(x => (userId == null) || (x.UserId == userId));
        }

        /// <summary>
        /// Blocks on .Result. SingleOrDefault returns null when nothing matches.
        /// </summary>
        public DeviceConfiguration LoadDeviceConfiguration(int id)
        {
            return connection.Table<DeviceConfiguration>().Where(x => x.Id == id).ToListAsync().Result.SingleOrDefault();
        }

        /// <summary>
        /// An Id of 0 marks a new configuration. It gets max(_id) + 1, so a table whose highest id
        /// is 4 gives 5. If that query throws, Id 1 is used. InsertOrReplace then either adds the
        /// row or overwrites the one with the same Id.
        /// </summary>
        public async Task<DeviceConfiguration> UpdateDeviceConfiguration(DeviceConfiguration configuration)
        {
            configuration.LastSave = DateTime.UtcNow;
            if (configuration.Id == 0)
            {
                try
                {
                    var id = await connection.ExecuteScalarAsync<int>("SELECT max(_id) FROM device_configurations");
                    configuration.Id = id + 1;
                }
                catch
                {
                    configuration.Id = 1;
                }
            }
            await this.connection.InsertOrReplaceAsync(configuration);
            return configuration;
        }

        /// <summary>
        /// A configuration with Id 0 has never been saved, so nothing is deleted for it.
        /// </summary>
        public async Task DeleteDeviceConfiguration(DeviceConfiguration configuration)
        {
            if (configuration.Id > 0)
            {
                await connection.ExecuteAsync("DELETE FROM device_configurations WHERE _id = ?", configuration.Id);
            }
        }

        /// <summary>
        /// Moves button references from a device to its replacement, based on the origin's tag. The
        /// listed 13xx and 15xx tags return a completed task because those devices have no button
        /// keys to move. Any unlisted tag throws NotSupportedException synchronously, since the
        /// method is not async.
        /// </summary>
        public Task ReplaceDevice(Device origin, Device clone)
        {
            switch (origin.Tag)
            {
                case "1372":
                case "1321":
                case "1322":
                case "13S2":
                    //// all out 13 has no button keys, nothing to do
                    return Task.FromResult(true);
                case "1571":
                case "1521":
                case "1521LED":
                    //// all doors have no button keys, nothing to do
                    return Task.FromResult(true);
                case "1YP2":
                    return ReplaceDevice1Yxx(origin, clone);

                default:
                    throw new NotSupportedException("unknown device tag: " + origin.Tag);
            }
        }

        /// <summary>
        /// Keys that used the old device as their button are repointed to the clone before
        /// DeleteDevice runs. In the other order, DeleteDevice would delete them, because it
        /// removes keys whose device_button_handle is the old handle.
        /// </summary>
        public async Task ReplaceDevice1Yxx(Device origin, Device clone)
        {
            await this.connection.ExecuteAsync(
                "UPDATE keys SET device_button_handle = ? WHERE device_button_handle = ?",
                clone.Handle,
                origin.Handle);
            await DeleteDevice(origin.Id);
        }

        /// <summary>
        /// A new configuration (Id 0) gets max(_id) + 1, or 1 if the query throws. An existing one
        /// is replaced by deleting its row and inserting it again, instead of updating it in place.
        /// </summary>
        public async Task<DeviceConfigurationShared> UpdateDeviceConfigurationShared(DeviceConfigurationShared configuration)
        {
            configuration.LastSave = DateTime.UtcNow;
            if (configuration.Id == 0)
            {
                try
                {
                    var id = await connection.ExecuteScalarAsync<int>("SELECT max(_id) FROM device_configurations_shared");
                    configuration.Id = id + 1;
                }
                catch
                {
                    configuration.Id = 1;
                }
            }
            else
            {
                await DeleteDeviceConfigurationShared(configuration);
            }
            await this.connection.InsertAsync(configuration);
            return configuration;
        }

        /// <summary>
        /// Deletes only when both Id and UserId are positive. The row must also belong to that
        /// user, so a recipient's copy with another user_id is left alone.
        /// </summary>
        public async Task DeleteDeviceConfigurationShared(DeviceConfigurationShared configuration)
        {
            if (configuration.Id > 0 && configuration.UserId > 0)
            {
                await connection.ExecuteAsync(
                    "DELETE FROM device_configurations_shared WHERE _id = ? AND user_id = ?", 
                    configuration.Id, configuration.UserId);
            }
        }

        /// <summary>
        /// Blocks on .Result. Returns the configurations with this tag that the user owns or
        /// received, ordered by name.
        /// </summary>
        public IEnumerable<DeviceConfigurationShared> ListDeviceConfigurationsShared(String tag, int userId)
        {
            return this.connection.Table<DeviceConfigurationShared>().Where(x => 
                x.Tag == tag && (x.UserId == userId || x.RecipientId == userId))
                .OrderBy(x => x.Name).ToListAsync().Result;
        }

        /// <summary>
        /// Blocks on .Result. Only the owner's row matches, and SingleOrDefault returns null when
        /// nothing does.
        /// </summary>
        public DeviceConfigurationShared LoadDeviceConfigurationShared(int id, int userId)
        {
            return this.connection.Table<DeviceConfigurationShared>().Where(x => x.Id == id && x.UserId == userId).ToListAsync().Result.SingleOrDefault();
        }
    }
}
