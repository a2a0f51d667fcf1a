/*
 * Loads and saves installer settings as "Key=value" lines in install.config under AppCore.DataDir.
 * It can also write the database subset to valneto.config in a given folder. The constructor reads
 * the file at once, so each new instance reflects the file's current contents, and a missing file
 * leaves every property null. The database password is encrypted with ClassLibrary.CryptTool when
 * saved and decrypted on load. ConnectionDefined reports whether server, name and user are all
 * set.
 */
using System;
using System.IO;

namespace TerminalInstallClient
{
    public class ValnetoConfig
    {
        const string WebConfigFileName = "valneto.config";
        const string ClientConfigFileName = "install.config";

        public string DbServer { get; set; }
        public string DbName { get; set; }
        public string DbUser { get; set; }
        public string DbPassword { get; set; }
        public string AppPath { get; set; }
        public string BackupToPath { get; set; }
        public string RestoreFromPath { get; set; }
        public string LicenseKey { get; set; }
        public string InstallClientConfigPath
        {
            get { return Path.Combine(AppCore.DataDir, ClientConfigFileName); }
        }

        public ValnetoConfig()
        {
            try
            {
                FileInfo fiClientFile = new FileInfo(this.InstallClientConfigPath);
                if (fiClientFile.Exists)
                {
                    string[] lines = File.ReadAllLines(fiClientFile.FullName);
                    foreach (string line in lines)
                    {
                        string[] row = line.Split('=');
                        if (row.Length >= 2)
                        {
                            string key = row[0];
                            // The value is taken from the whole line after the first '=', so
                            // values that contain '=' stay intact: "LicenseKey=ab==" gives "ab==".
                            string val = line.Substring(key.Length + 1);

                            // Keys match regardless of case, unknown keys are ignored, lines
                            // without '=' are skipped, and a repeated key keeps its last value.
                            if (key.ToLower() == "dbserver")
                                this.DbServer = val;
                            else if (key.ToLower() == "dbname")
                                this.DbName = val;
                            else if (key.ToLower() == "dbuser")
                                this.DbUser = val;
                            else if (key.ToLower() == "dbpassword")
                                this.DbPassword = ClassLibrary.CryptTool.Decrypt(val);
                            else if (key.ToLower() == "apppath")
                                this.AppPath = val;
                            else if (key.ToLower() == "backuptopath")
                                this.BackupToPath = val;
                            else if (key.ToLower() == "restorefrompath")
                                this.RestoreFromPath = val;
                            else if (key.ToLower() == "licensekey")
                                this.LicenseKey = val;
                        }
                    }
                }
            }
            catch
            {
                // Any read or parse failure, including a failed password decrypt, becomes this
                // generic exception without the original attached.
                throw new Exception("Invalid valneto config file");
            }
        }

        public void SaveInstalatorConfig()
        {
            // CreateText replaces any existing file. The key names match the ones the constructor
            // parses, so a saved file reloads, and a null property is written as an empty value
            // that reloads as an empty string.
            StreamWriter sw = File.CreateText(this.InstallClientConfigPath);
            sw.WriteLine(string.Format("DbServer={0}", this.DbServer));
            sw.WriteLine(string.Format("DbName={0}", this.DbName));
            sw.WriteLine(string.Format("DbUser={0}", this.DbUser));
            sw.WriteLine(string.Format("DbPassword={0}", ClassLibrary.CryptTool.Encrypt(this.DbPassword)));
            sw.WriteLine(string.Format("AppPath={0}", this.AppPath));
            sw.WriteLine(string.Format("BackupToPath={0}", this.BackupToPath));
            sw.WriteLine(string.Format("RestoreFromPath={0}", this.RestoreFromPath));
            sw.WriteLine(string.Format("LicenseKey={0}", this.LicenseKey));
            sw.Flush();
            sw.Close();
        }

        public void SaveWebConfig(string path)
        {
            // Writes only the four database settings, in the same format, replacing any
            // valneto.config already in that folder.
            StreamWriter sw = File.CreateText(Path.Combine(path, WebConfigFileName));
            sw.WriteLine(string.Format("DbServer={0}", this.DbServer));
            sw.WriteLine(string.Format("DbName={0}", this.DbName));
            sw.WriteLine(string.Format("DbUser={0}", this.DbUser));
            sw.WriteLine(string.Format("DbPassword={0}", ClassLibrary.CryptTool.Encrypt(this.DbPassword)));
            sw.Flush();
            sw.Close();
        }

        public bool ConnectionDefined()
        {
            // The password is not checked, so an empty password still counts as a defined
            // connection.
            return !string.IsNullOrEmpty(this.DbServer) && !string.IsNullOrEmpty(this.DbName) && !string.IsNullOrEmpty(this.DbUser);
        }
    }
}
