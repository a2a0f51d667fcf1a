/*
 * Copies the top-level files of the "Banner" and "Transport" subfolders between the application
 * folder (AppPath from ValnetoConfig) and a "Files" folder under AppCore.DataDir. Backup copies
 * from the application to the backup, and Restore copies the other way. Both handle the two
 * folders in turn and return a status string, turning any exception into its message. Each step
 * first creates any missing source or target folder, so a fresh install copies nothing instead of
 * failing.
 */
using System;
using System.IO;

namespace TerminalInstallClient
{
    public class CustomFileBackupManager
    {
        /// <summary>
        /// If "Banner" fails, "Transport" is not attempted, and the caller gets that exception's
        /// message instead of the Czech success text.
        /// </summary>
        public static string Backup()
        {
            try
            {
                BackupDirectory("Banner");
                BackupDirectory("Transport");

                return "Záloha uživatelských souborů provedena";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string Restore()
        {
            try
            {
                RestoreDirectory("Banner");
                RestoreDirectory("Transport");

                return "Obnovení uživatelských souborů provedeno";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Creates the backup root the first time it is needed, so both directions can rely on it
        /// existing.
        /// </summary>
        static DirectoryInfo GetBackupDir()
        {
            DirectoryInfo diBackupPath = new DirectoryInfo(Path.Combine(AppCore.DataDir, "Files"));
            if (!diBackupPath.Exists)
            {
                diBackupPath.Create();
            }

            return diBackupPath;
        }

        static void BackupDirectory(string path)
        {
            // Each call builds a new config, which reads install.config again; an unreadable file
            // throws "Invalid valneto config file", and an unset AppPath makes Path.Combine throw,
            // both reported through Backup or Restore.
            ValnetoConfig config = new ValnetoConfig();

            DirectoryInfo diTargetDir = new DirectoryInfo(Path.Combine(GetBackupDir().FullName, path));
            if (!diTargetDir.Exists)
            {
                diTargetDir.Create();
                // Refresh reloads the cached state, so the Exists check in CopyFiles sees the
                // folder that was just created.
                diTargetDir.Refresh();
            }

            DirectoryInfo diSourceDir = new DirectoryInfo(Path.Combine(config.AppPath, path));
            if (!diSourceDir.Exists)
            {
                diSourceDir.Create();
                diSourceDir.Refresh();
            }

            CopyFiles(diSourceDir, diTargetDir);
        }

        static void RestoreDirectory(string path)
        {
            ValnetoConfig config = new ValnetoConfig();

            DirectoryInfo diSourceDir = new DirectoryInfo(Path.Combine(GetBackupDir().FullName, path));
            if (!diSourceDir.Exists)
            {
                diSourceDir.Create();
                diSourceDir.Refresh();
            }

            DirectoryInfo diTargetDir = new DirectoryInfo(Path.Combine(config.AppPath, path));
            if (!diTargetDir.Exists)
            {
                diTargetDir.Create();
                diTargetDir.Refresh();
            }

            CopyFiles(diSourceDir, diTargetDir);
        }

        /// <summary>
        /// Copies only files directly in sourceDir, not subfolders, and overwrites same-named files
        /// in targetDir; it does nothing unless both folders exist.
        /// </summary>
        static void CopyFiles(DirectoryInfo sourceDir, DirectoryInfo targetDir)
        {
            if (sourceDir.Exists && targetDir.Exists)
            {
                foreach (FileInfo fiFile in sourceDir.GetFiles())
                {
                    string newPath = Path.Combine(targetDir.FullName, fiFile.Name);
                    fiFile.CopyTo(newPath, true);
                }
            }
        }
    }
}
