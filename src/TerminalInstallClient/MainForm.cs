/*
 * Builds the setup window. Six text boxes hold the database connection, the application folder and
 * the license key, and they are filled from a new ValnetoConfig at start. A row of buttons each
 * runs one async job. AddButton wraps every job, catches its exceptions and shows them with
 * AppCore.ShowError, and results go into the read-only log box. Only SaveSettings and SetLicense
 * read the boxes. The connection jobs call AppCore with no box values, and InstallPackage takes
 * its folder from a fresh ValnetoConfig, so none of them sees unsaved edits in the boxes.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TerminalInstallClient
{
    public class MainForm : Form
    {
        private readonly TextBox dbServer = new TextBox();
        private readonly TextBox dbName = new TextBox();
        private readonly TextBox dbUser = new TextBox();
        private readonly TextBox dbPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox appPath = new TextBox();
        private readonly TextBox licenseKey = new TextBox();
        private readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public MainForm()
        {
            this.Text = AppCore.AppName;
            this.ClientSize = new Size(720, 520);

            var fields = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            this.AddField(fields, "Databázový server", this.dbServer);
            this.AddField(fields, "Databáze", this.dbName);
            this.AddField(fields, "Uživatel", this.dbUser);
            this.AddField(fields, "Heslo", this.dbPassword);
            this.AddField(fields, "Složka aplikace", this.appPath);
            this.AddField(fields, "Licenční klíč", this.licenseKey);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            this.AddButton(buttons, "Uložit nastavení", this.SaveSettings);
            this.AddButton(buttons, "Instalovat balíček", this.InstallPackage);
            this.AddButton(buttons, "Test připojení", this.TestConnection);
            this.AddButton(buttons, "Spustit SQL skript", this.RunSqlScript);
            this.AddButton(buttons, "Nastavit licenci", this.SetLicense);
            // Backup is synchronous, so it runs on a pool thread to keep the window responsive;
            // the await comes back to the UI thread, where Log may touch the text box.
            this.AddButton(buttons, "Zálohovat soubory", async () => this.Log(await Task.Run(() => CustomFileBackupManager.Backup())));
            this.AddButton(buttons, "Obnovit soubory", this.RestoreFiles);
            this.AddButton(buttons, "Zastavit IIS", async () => this.Log(await IISManager.Stop()));
            this.AddButton(buttons, "Spustit IIS", async () => this.Log(await IISManager.Start()));

            // The Fill log is added first and the Top panels after because WinForms docks the last
            // added control first: the fields end up at the top, the buttons below them and the
            // log in the space that remains.
            this.Controls.Add(this.log);
            this.Controls.Add(buttons);
            this.Controls.Add(fields);

            // If reading the config throws, the boxes stay empty and the error is shown once the
            // window has appeared rather than while it is still being built.
            try
            {
                var config = new ValnetoConfig();
                this.dbServer.Text = config.DbServer;
                this.dbName.Text = config.DbName;
                this.dbUser.Text = config.DbUser;
                this.dbPassword.Text = config.DbPassword;
                this.appPath.Text = config.AppPath;
                this.licenseKey.Text = config.LicenseKey;
            }
            catch (Exception ex)
            {
                this.Shown += (s, e) => AppCore.ShowError(ex.Message);
            }
        }

        private void AddField(TableLayoutPanel panel, string label, TextBox textBox)
        {
            textBox.Dock = DockStyle.Fill;
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(textBox);
        }

        /// <summary>
        /// Wraps a job in an async Click handler; the catch is needed because an exception leaving
        /// an async void handler reaches no caller, and here it becomes a message box instead.
        /// </summary>
        private void AddButton(FlowLayoutPanel panel, string text, Func<Task> job)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += async (s, e) =>
            {
                try
                {
                    await job();
                }
                catch (Exception ex)
                {
                    AppCore.ShowError(ex.Message);
                }
            };
            panel.Controls.Add(button);
        }

        private void Log(string text)
        {
            this.log.AppendText(text + Environment.NewLine);
        }

        private async Task SaveSettings()
        {
            var config = new ValnetoConfig();
            config.DbServer = this.dbServer.Text;
            config.DbName = this.dbName.Text;
            config.DbUser = this.dbUser.Text;
            config.DbPassword = this.dbPassword.Text;
            config.AppPath = this.appPath.Text;
            config.LicenseKey = this.licenseKey.Text;
            // Nothing is written unless ConnectionDefined passes; the warning names server,
            // database and user as the fields it needs.
            if (!config.ConnectionDefined())
            {
                AppCore.ShowWarning("Vyplňte databázový server, databázi a uživatele.");
                return;
            }

            await Task.Run(() =>
            {
                config.SaveInstalatorConfig();
                config.SaveWebConfig(config.AppPath);
            });
            this.Log("Nastavení uloženo");
        }

        private async Task InstallPackage()
        {
            using (var dialog = new OpenFileDialog { Filter = "Zip (*.zip)|*.zip" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || !AppCore.ShowQuestionWarning("Soubory aplikace budou přepsány. Pokračovat?"))
                {
                    return;
                }

                // The chosen zip is read whole into memory and handed to SaveBinaryAppPackage,
                // then ExtractDownloadedAppPackage unpacks it; the tests show the saved copy is
                // appData.zip in AppCore.DataDir and that a broken zip throws from the extraction
                // step.
                await AppCore.SaveBinaryAppPackage(File.ReadAllBytes(dialog.FileName));
                await AppCore.ExtractDownloadedAppPackage(new ValnetoConfig().AppPath);
                this.Log("Balíček nainstalován");
            }
        }

        private async Task RestoreFiles()
        {
            if (AppCore.ShowQuestion("Soubory aplikace budou přepsány zálohou. Pokračovat?"))
            {
                this.Log(await Task.Run(() => CustomFileBackupManager.Restore()));
            }
        }

        /// <summary>
        /// GetConnection can hand back a closed connection instead of throwing (the tests get
        /// Closed on a wrong password), so this turns that case into an exception with the given
        /// message, which AddButton then shows.
        /// </summary>
        private static SqlConnection Opened(SqlConnection connection, string error)
        {
            if (connection.State != ConnectionState.Open)
            {
                throw new Exception(error);
            }
            return connection;
        }

        private async Task TestConnection()
        {
            // The server is tried without a database first, so a failure tells apart an
            // unreachable server from an unopenable database; that first connection is closed at
            // once.
            AppCore.CloseConnection(Opened(await AppCore.GetConnectionNoDatabase(), "Nelze se připojit k databázovému serveru."));
            this.Log("Připojení k databázovému serveru v pořádku");
            var connection = Opened(await AppCore.GetConnection(), "Nelze otevřít databázi.");
            try
            {
                this.Log("Připojení k databázi v pořádku");
                var pohodaName = await AppCore.PohodaDatabaseName(connection);
                var pohodaIsSql = await AppCore.PohodaDatabaseIsSql(connection);
                this.Log("Databáze Pohoda: " + pohodaName + (pohodaIsSql ? " (SQL)" : string.Empty));
                this.Log("Externí pozice: " + (await AppCore.ExternalPositionsEnabled(connection) ? "ano" : "ne"));
                // The second connection, to the database named by PohodaDatabaseName, is opened
                // only when the settings mark it as SQL; its state is logged rather than checked
                // with Opened, so a failure there does not abort the job.
                if (pohodaIsSql)
                {
                    var pohoda = await AppCore.GetConnection(pohodaName);
                    this.Log("Připojení k databázi Pohoda: " + (pohoda.State == ConnectionState.Open ? "v pořádku" : "selhalo"));
                    AppCore.CloseConnection(pohoda);
                }
            }
            finally
            {
                AppCore.CloseConnection(connection);
            }
        }

        private async Task RunSqlScript()
        {
            using (var dialog = new OpenFileDialog { Filter = "SQL (*.sql)|*.sql|*.*|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                var connection = Opened(await AppCore.GetConnection(), "Nelze otevřít databázi.");
                try
                {
                    // ExecuteBatchNonQuery returns the collected error text, empty when every
                    // batch succeeded; per the tests the script is split at GO lines and later
                    // batches still run after one fails.
                    var errors = await AppCore.ExecuteBatchNonQuery(File.ReadAllText(dialog.FileName), connection);
                    this.Log(string.IsNullOrEmpty(errors) ? "Skript proveden bez chyb" : "Chyby skriptu:" + Environment.NewLine + errors);
                }
                finally
                {
                    AppCore.CloseConnection(connection);
                }
            }
        }

        private async Task SetLicense()
        {
            var info = LicenseKey.ReadLicenseKey(this.licenseKey.Text);
            // ReadLicenseKey signals an unreadable key with an empty LicenseKey, so the database
            // is not touched in that case.
            if (string.IsNullOrEmpty(info.LicenseKey))
            {
                AppCore.ShowWarning("Licenční klíč je neplatný.");
                return;
            }

            var connection = Opened(await AppCore.GetConnection(), "Nelze otevřít databázi.");
            try
            {
                await AppCore.SetLicenseKey(info, connection);
            }
            finally
            {
                AppCore.CloseConnection(connection);
            }
            // Logged only after the key was stored and the connection closed; {1:d} prints ValidTo
            // as a short date in the current culture.
            this.Log(string.Format("Licence nastavena: IČ {0}, platnost do {1:d}, servis do {2}, počet terminálů {3}", info.IdentificationNumber, info.ValidTo, info.ServiceTo, info.MaxTerminalCount));
        }
    }
}
