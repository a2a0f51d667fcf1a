using System;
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
            this.AddButton(buttons, "Zálohovat soubory", async () => this.Log(await Task.Run(() => CustomFileBackupManager.Backup())));
            this.AddButton(buttons, "Obnovit soubory", this.RestoreFiles);
            this.AddButton(buttons, "Zastavit IIS", async () => this.Log(await IISManager.Stop()));
            this.AddButton(buttons, "Spustit IIS", async () => this.Log(await IISManager.Start()));

            this.Controls.Add(this.log);
            this.Controls.Add(buttons);
            this.Controls.Add(fields);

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
    }
}
