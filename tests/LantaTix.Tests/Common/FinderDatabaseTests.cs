/*
 * Builds a fresh schema with language "de", then makes it look like a version-6 database by
 * dropping devices.firmware_version and setting schema_version to 6. A second UpgradeSchema call,
 * given the stored configuration row, must add the column back and raise the version to 7.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LantaTix.Common;
using SQLite;
using Xunit;

namespace LantaTix.Tests.Common
{
    public class FinderDatabaseTests
    {
        [Fact]
        public async Task FreshSchemaIsCreatedAndVersion6GainsTheFirmwareColumn()
        {
            var connection = new SQLiteAsyncConnection(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            new FinderDatabase(connection).UpgradeSchema(null, "de");

            var tables = await connection.QueryScalarsAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
            Assert.Subset(tables.ToHashSet(), new[] { "configuration", "device_configurations", "device_configurations_shared", "plants", "plants_shared", "devices", "device_buttons", "virtual_buttons", "keys", "scenarios" }.ToHashSet());

            await connection.ExecuteAsync("ALTER TABLE devices DROP COLUMN firmware_version");
            await connection.ExecuteAsync("UPDATE configuration SET schema_version = ?", 6);
            var stored = (await connection.QueryAsync<Configuration>("SELECT * FROM configuration")).Single();
            // Passing the stored row makes UpgradeSchema take the upgrade path instead of creating
            // the schema again.
            new FinderDatabase(connection).UpgradeSchema(stored, "en");

            Assert.Contains(connection.GetConnection().GetTableInfo("devices"), x => x.Name == "firmware_version");
            stored = (await connection.QueryAsync<Configuration>("SELECT * FROM configuration")).Single();
            // The language stays "de" even though "en" is passed here, so upgrading an existing
            // row keeps its stored language.
            Assert.Equal((7, "de", "1"), (stored.SchemaVersion, stored.UserLanguage, stored.UserMarkets));
        }
    }
}
