/*
 * Static helpers for an installer client: they build per-profile data folders under the common
 * application data folder, show message boxes, open SQL Server connections, run scripts split into
 * batches, save and unpack a downloaded zip package, and read or write values in a SETTINGS table.
 * Call SetProfileName before reading DataDir or any path built on it, because the profile name
 * chosen at that moment sets the folder. Every database helper catches its own errors and turns
 * them into a fallback value instead of throwing.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO.Compression;

namespace TerminalInstallClient
{
    public class AppCore
    {
        public const string ValnetoInstallServerSecureKey = "YOUR_INSTALL_SERVER_SECURE_KEY";
        public const string AppName = "Valneto instalátor";
        /// <summary>
        /// Written only by SetProfileName and read by DataDir, so it must be set before any package
        /// or backup path is asked for.
        /// </summary>
        private static string profileName = string.Empty;
        private const string DownloadPackageFileName = "appData.zip";
        private AppCore() { }


        #region Public const and variables

        public static string ProfileName
        {
            get
            {
                return profileName;
            }
        }

        #endregion


        #region Public methodes

        /// <summary>
        /// The parameter shadows the static field, which is why the assignment qualifies it with
        /// the class name.
        /// </summary>
        public static void SetProfileName(string profileName)
        {
            AppCore.profileName = CommonTools.FixFileName(profileName);
        }

        /// <summary>
        /// Each read checks both folder levels and creates any that are missing, so reading this
        /// property can change the file system.
        /// </summary>
        public static string DataDir
        {
            get
            {
                var dirbase = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Teldator"));
                if (!dirbase.Exists)
                {
                    dirbase.Create();
                    // The rule giving the local Users group full control, inherited by files and
                    // subfolders, is added only when the base folder is first created here; an
                    // existing folder keeps its permissions.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        var ds = dirbase.GetAccessControl();
                        ds.AddAccessRule(new FileSystemAccessRule("Users", FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
                        dirbase.SetAccessControl(ds);
                    }
                }

                var dir = new DirectoryInfo(Path.Combine(dirbase.FullName, CommonTools.JoinString("Valneto", profileName, "_")));
                if (!dir.Exists)
                {
                    dir.Create();
                }

                return dir.FullName;
            }
        }

        /// <summary>
        /// Reads DataDir, so the profile folder is created if it is missing.
        /// </summary>
        public static string AppPackagePath
        {
            get
            {
                return Path.Combine(DataDir, DownloadPackageFileName);
            }
        }

        public static string DbBackupPath
        {
            get
            {
                var dir = new DirectoryInfo(Path.Combine(DataDir, "Db"));
                if (!dir.Exists)
                {
                    dir.Create();
                }

                return dir.FullName;
            }
        }


        public static void ShowMessage(string text)
        {
            MessageBox.Show(text, AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void ShowWarning(string text)
        {
            MessageBox.Show(text, AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowError(string text)
        {
            MessageBox.Show(text, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Returns true only for Yes; any other result gives false.
        /// </summary>
        public static bool ShowQuestion(string text)
        {
            var dr = MessageBox.Show(text, AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dr == DialogResult.Yes)
                return true;
            else
                return false;
        }

        public static bool ShowQuestionWarning(string text)
        {
            var dr = MessageBox.Show(text, AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr == DialogResult.Yes)
                return true;
            else
                return false;
        }

        public static async Task<SqlConnection> GetConnection()
        {
            return await GetConnection(new ValnetoConfig(), string.Empty);
        }

        public static async Task<SqlConnection> GetConnection(string dbName)
        {
            return await GetConnection(new ValnetoConfig(), dbName);
        }

        public static async Task<SqlConnection> GetConnection(ValnetoConfig cfg)
        {
            return await GetConnection(cfg, string.Empty);
        }

        /// <summary>
        /// An empty or null dbName falls back to the database named in the configuration. On any
        /// failure, including a failed open, the method returns a new SqlConnection with no
        /// connection string that is not open, so callers must check its State instead of expecting
        /// an exception.
        /// </summary>
        private static async Task<SqlConnection> GetConnection(ValnetoConfig cfg, string dbName)
        {
            if (string.IsNullOrEmpty(dbName))
            {
                dbName = cfg.DbName;
            }

            string connectionString = string.Empty;
            try
            {
                connectionString = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};Connection Timeout=15", cfg.DbServer, dbName, cfg.DbUser, cfg.DbPassword);
                var conn = new SqlConnection(connectionString);
                await conn.OpenAsync();
                return conn;
            }
            catch
            {
                return new SqlConnection();
            }
        }

        public static async Task<SqlConnection> GetConnectionNoDatabase()
        {
            return await GetConnectionNoDatabase(new ValnetoConfig());
        }

        /// <summary>
        /// Same as GetConnection, but without Initial Catalog, so the server picks the login's
        /// default database; useful before the target database exists.
        /// </summary>
        public static async Task<SqlConnection> GetConnectionNoDatabase(ValnetoConfig cfg)
        {
            string connectionString = string.Empty;
            try
            {
                connectionString = string.Format("Data Source={0};User ID={1};Password={2};Connection Timeout=15", cfg.DbServer, cfg.DbUser, cfg.DbPassword);
                var conn = new SqlConnection(connectionString);
                await conn.OpenAsync();
                return conn;
            }
            catch
            {
                return new SqlConnection();
            }
        }

        /// <summary>
        /// A null connection is ignored, and errors from Close or Dispose are swallowed.
        /// </summary>
        public static void CloseConnection(System.Data.IDbConnection connection)
        {
            try
            {
                if (connection != null)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Splits the script on CR and LF with empty lines removed and sends the collected lines as
        /// one command whenever a line trims to GO in any letter case. For "A\nGO\nB" the appended
        /// GO makes it run "A" and then "B". A line such as "GO 5" does not match and stays in the
        /// batch text. A failing batch adds its message to the returned text and the later batches
        /// still run, so an empty result means every batch succeeded.
        /// </summary>
        public static async Task<string> ExecuteBatchNonQuery(string sql, SqlConnection conn)
        {
            var cmd = new SqlCommand(string.Empty, conn);
            string sqlBatch = string.Empty;
            string errors = string.Empty;
            sql += "\nGO";   // make sure last batch is executed.
            foreach (string line in sql.Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.ToUpperInvariant().Trim() == "GO")
                {
                    try
                    {
                        sqlBatch = sqlBatch.Trim();
                        if (!string.IsNullOrEmpty(sqlBatch))
                        {
                            cmd.CommandText = sqlBatch;
                            // Cleared before execution, so a failing batch is not carried into the
                            // next one.
                            sqlBatch = string.Empty;
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        errors += ex.Message + Environment.NewLine;
                    }
                }
                else
                {
                    sqlBatch += line + "\n";
                }
            }

            return errors;
        }

        /// <summary>
        /// Any older package is deleted first, and the whole byte array is then written to the same
        /// path.
        /// </summary>
        public static async Task SaveBinaryAppPackage(byte[] data)
        {
            var f = new FileInfo(AppPackagePath);
            if (f.Exists)
            {
                f.Delete();
            }
            using (var fs = new FileStream(AppPackagePath, FileMode.Create, FileAccess.Write))
            {
                await fs.WriteAsync(data, 0, data.Length);
            }
        }

        public static async Task ExtractDownloadedAppPackage(string targetPath)
        {
            ZipStorer zip = null;
            try
            {
                zip = ZipStorer.Open(AppPackagePath, FileAccess.Read);
                var dir = zip.ReadCentralDir();
                foreach (var entry in dir)
                {
                    // Forward slashes in zip entry names become backslashes, so Path.Combine
                    // builds a Windows path.
                    var pathInZip = entry.FilenameInZip.Replace("/", "\\");
                    var path = Path.Combine(targetPath, pathInZip);
                    // Rejects entries whose resolved path leaves targetPath, for example through
                    // "..\" parts, before anything is written for that entry.
                    if (!IsInsideFolder(targetPath, path))
                    {
                        throw new InvalidDataException();
                    }
                    // Entries are extracted one at a time; each extraction runs on a pool thread
                    // and is awaited before the next starts.
                    await Task.Run(() =>
                    {
                        zip.ExtractFile(entry, path);
                    });
                }
            }
            catch (InvalidDataException)
            {
                // The InvalidDataException is replaced by a general Exception with a readable
                // message; other exceptions pass through unchanged.
                throw new Exception("Error: Invalid or not supported Zip file.");
            }
            finally
            {
                if (zip != null)
                {
                    zip.Close();
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute, and the base gets a trailing separator, so "C:\app" does
        /// not accept "C:\apps\x". The comparison ignores case. An empty basePath means the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Null fields are stored as empty strings. Errors are swallowed, and if the first update
        /// fails the second is skipped.
        /// </summary>
        public static async Task SetLicenseKey(LicenseKeyInfo lki, SqlConnection conn)
        {
            try
            {
                var cmd1 = new SqlCommand("UPDATE SETTINGS SET Value = @value WHERE Code = 'COM_LICENSE_KEY'", conn);
                cmd1.Parameters.AddWithValue("@value", (object)lki.LicenseKey ?? string.Empty);
                await cmd1.ExecuteNonQueryAsync();

                var cmd2 = new SqlCommand("UPDATE SETTINGS SET Value = @value WHERE Code = 'COM_POHODA_ICO'", conn);
                cmd2.Parameters.AddWithValue("@value", (object)lki.IdentificationNumber ?? string.Empty);
                await cmd2.ExecuteNonQueryAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when the stored value is exactly "2"; a missing row gives a null scalar, which
        /// Convert.ToString turns into an empty string, so the result is false.
        /// </summary>
        public static async Task<bool> ExternalPositionsEnabled(SqlConnection conn)
        {
            try
            {
                var command = new SqlCommand("select Value from SETTINGS where Code = 'COM_USE_POSITION'", conn);
                string value = Convert.ToString(await command.ExecuteScalarAsync());
                return value == "2";
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Returns an empty string when the query fails or the row is missing.
        /// </summary>
        public static async Task<string> PohodaDatabaseName(SqlConnection conn)
        {
            try
            {
                var command = new SqlCommand("select Value from SETTINGS where Code = 'COM_POHODA_DB'", conn);
                return Convert.ToString(await command.ExecuteScalarAsync());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True only for the exact, case-sensitive value "SQL".
        /// </summary>
        public static async Task<bool> PohodaDatabaseIsSql(SqlConnection conn)
        {
            try
            {
                var command = new SqlCommand("select Value from SETTINGS where Code = 'COM_DB_TYPE'", conn);
                string value = Convert.ToString(await command.ExecuteScalarAsync());
                return value == "SQL";
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
