/*
 * Runs AppCore's database calls against a live server named by the TEST_SQL_* variables, using a
 * database named Valneto_ plus the profile name. Each test first saves the connection settings
 * into the installer config, since GetConnection takes none. It then builds a SETTINGS table of
 * Code and Value rows and checks how connecting, batch scripts, the settings readers and the
 * license writer behave on it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Xunit;

namespace TerminalInstallClient.Tests
{
    /// <summary>
    /// Needs the SQL Server stand-in that tests/run starts, named by TEST_SQL_SERVER, TEST_SQL_USER and TEST_SQL_PASSWORD.
    /// </summary>
    public class DatabaseTests : ProfileTest
    {
        private static readonly string Password = Environment.GetEnvironmentVariable("TEST_SQL_PASSWORD");

        private static void SaveConfig(string password)
        {
            new ValnetoConfig
            {
                DbServer = Environment.GetEnvironmentVariable("TEST_SQL_SERVER"),
                DbName = "Valneto_" + AppCore.ProfileName,
                DbUser = Environment.GetEnvironmentVariable("TEST_SQL_USER"),
                DbPassword = password,
            }.SaveInstalatorConfig();
        }

        /// <summary>
        /// The CREATE and the seeding script are split into separate batches by a GO line, and an
        /// empty error text means every batch ran; the open connection goes back to the caller, who
        /// closes it.
        /// </summary>
        private static async Task<SqlConnection> Database(string script)
        {
            SaveConfig(Password);
            var connection = await AppCore.GetConnection();
            Assert.Equal(string.Empty, await AppCore.ExecuteBatchNonQuery("CREATE TABLE SETTINGS (Code nvarchar(50), Value nvarchar(200))\nGO\n" + script, connection));
            return connection;
        }

        [Fact]
        public async Task ConnectionOpensOnlyWithTheSavedRightPassword()
        {
            SaveConfig(Password);
            var server = await AppCore.GetConnectionNoDatabase();
            var database = await AppCore.GetConnection();
            Assert.Equal(ConnectionState.Open, server.State);
            Assert.Equal(ConnectionState.Open, database.State);
            AppCore.CloseConnection(server);
            AppCore.CloseConnection(database);

            // A wrong password yields a connection in the Closed state, not an exception.
            SaveConfig("wrong");
            Assert.Equal(ConnectionState.Closed, (await AppCore.GetConnection()).State);
        }

        [Fact]
        public async Task ScriptRunsBatchByBatchAndReportsTheFailingOne()
        {
            var connection = await Database("INSERT INTO SETTINGS VALUES ('COM_POHODA_DB', 'Pohoda')");
            // The separators are a lowercase go, CRLF line ends and a GO padded with spaces; all
            // three batches are cut apart, the missing table's error is reported by name and the
            // last UPDATE still runs.
            var errors = await AppCore.ExecuteBatchNonQuery("INSERT INTO SETTINGS VALUES ('COM_DB_TYPE', 'SQL')\r\ngo\r\nINSERT INTO MISSING VALUES (1)\r\n  GO  \r\nUPDATE SETTINGS SET Value = 'Pohoda_2026' WHERE Code = 'COM_POHODA_DB'", connection);

            Assert.Contains("MISSING", errors);
            Assert.Equal("Pohoda_2026", await AppCore.PohodaDatabaseName(connection));
            Assert.True(await AppCore.PohodaDatabaseIsSql(connection));
            AppCore.CloseConnection(connection);
        }

        [Fact]
        public async Task SettingsAreTrueOnlyForTheirValue()
        {
            // COM_USE_POSITION '2' and COM_DB_TYPE 'SQL' read as true, while '1' and 'DBF' after
            // the update read as false.
            var connection = await Database("INSERT INTO SETTINGS VALUES ('COM_USE_POSITION', '2'), ('COM_DB_TYPE', 'SQL')");
            Assert.True(await AppCore.ExternalPositionsEnabled(connection));
            Assert.True(await AppCore.PohodaDatabaseIsSql(connection));

            await AppCore.ExecuteBatchNonQuery("UPDATE SETTINGS SET Value = '1' WHERE Code = 'COM_USE_POSITION'\nGO\nUPDATE SETTINGS SET Value = 'DBF' WHERE Code = 'COM_DB_TYPE'", connection);
            Assert.False(await AppCore.ExternalPositionsEnabled(connection));
            Assert.False(await AppCore.PohodaDatabaseIsSql(connection));
            AppCore.CloseConnection(connection);
        }

        [Fact]
        public async Task LicenseKeyIsStoredWithTheIdentificationNumber()
        {
            var connection = await Database("INSERT INTO SETTINGS VALUES ('COM_LICENSE_KEY', ''), ('COM_POHODA_ICO', '')");
            await AppCore.SetLicenseKey(new LicenseKeyInfo { LicenseKey = "stored-key", IdentificationNumber = "12345678" }, connection);

            // Ordering by Code puts COM_LICENSE_KEY before COM_POHODA_ICO, so the first row must
            // hold the key and the second the identification number.
            var command = new SqlCommand("SELECT Value FROM SETTINGS ORDER BY Code", connection);
            using (var reader = await command.ExecuteReaderAsync())
            {
                Assert.True(reader.Read());
                Assert.Equal("stored-key", reader.GetString(0));
                Assert.True(reader.Read());
                Assert.Equal("12345678", reader.GetString(0));
            }
            AppCore.CloseConnection(connection);
        }
    }
}
