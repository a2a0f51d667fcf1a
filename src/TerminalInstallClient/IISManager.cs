/*
 * Stops or starts the IIS web publishing service (w3svc) by running "net.exe" with no window and
 * waiting for it to exit. Each method returns a Czech status string: success, failure with
 * net.exe's exit code, or the exception message if the process could not be started.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TerminalInstallClient
{
    public class IISManager
    {
        public static async Task<string> Stop()
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "net.exe";
                info.Arguments = "stop w3svc";
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                // CreateNoWindow only takes effect when UseShellExecute is false.
                info.UseShellExecute = false;
                using (Process process = Process.Start(info))
                {
                    // WaitForExit blocks, so it runs on a thread-pool task to keep the caller's
                    // thread free; ExitCode can only be read after the process has exited.
                    await Task.Run(() => process.WaitForExit());
                    if (process.ExitCode != 0)
                    {
                        return "Zastavení IIS selhalo (kód " + process.ExitCode + ")";
                    }
                }
                return "IIS zastaveno";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static async Task<string> Start()
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = "net.exe";
                info.Arguments = "start w3svc";
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.UseShellExecute = false;
                using (Process process = Process.Start(info))
                {
                    await Task.Run(() => process.WaitForExit());
                    if (process.ExitCode != 0)
                    {
                        return "Spuštění IIS selhalo (kód " + process.ExitCode + ")";
                    }
                }
                return "IIS spuštěno";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
