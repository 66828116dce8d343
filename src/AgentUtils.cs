/*
 * Reports the agent's state from marker files and asks the agent for work by starting its tool
 * with a one-word command. Connection and tunnel markers sit in the app data folder, deploy and
 * reboot markers in the user data folder, and the snooze marker wherever SnoozeManager puts it.
 * Each check only tests whether the file exists, so a marker's contents never matter. Every
 * command goes through Start, which returns null instead of throwing when the program cannot be
 * started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace KMenu
{
    /// <summary>
    /// Reads the agent's marker files and asks the agent for work by starting its tool.
    /// </summary>
    static class AgentUtils
    {
        public static bool IsConnected()
        {
            return File.Exists(Path.Combine(AgentConfig.GetAppDataPath(), Constants.MF_CONNECTED));
        }

        public static bool IsTunnelVerified()
        {
            return File.Exists(Path.Combine(AgentConfig.GetAppDataPath(), Constants.MF_TUNNEL_VERIFY));
        }

        public static bool IsSnoozed()
        {
            return File.Exists(SnoozeManager.GetMarkerFilePath());
        }

        public static bool IsUserDeploy()
        {
            return File.Exists(Path.Combine(AgentConfig.GetUserDataPath(), Constants.MF_USER_DEPLOY));
        }

        public static bool IsUserReboot()
        {
            return File.Exists(Path.Combine(AgentConfig.GetUserDataPath(), Constants.MF_USER_REBOOT));
        }

        public static bool IsServerReady()
        {
            // Ready means both markers exist; either one alone gives false.
            return IsConnected() && IsTunnelVerified();
        }

        public static void RunInventory()
        {
            Start(Constants.AGENT_TOOL, "inventory", null);
        }

        public static void RestartAgent()
        {
            Start(Constants.AGENT_TOOL, "restart", null);
        }

        public static void Execute_UserReboot()
        {
            Start(Constants.AGENT_TOOL, "reboot", null);
        }

        /// <summary>
        /// Waits for the agent's tool and gives true only when it exited 0.
        /// </summary>
        public static bool Execute_UserDeploy(AgentConfig cfg)
        {
            // A null from Start is handled inside the block, because a using statement on null
            // skips Dispose.
            using (Process process = Start(Constants.AGENT_TOOL, "deploy", cfg.Logger))
            {
                if (process == null)
                {
                    return false;
                }
                // Blocks the caller until the tool exits, which is why the deploy test can read
                // the command file right after the click.
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }

        public static void SnoozeAgent(int snoozeTime, AgentConfig cfg)
        {
            // The checks run in this order: readiness, an active snooze, the daily limit, then the
            // snooze itself. Each refusal shows its own message and stops there, and a success
            // shows nothing.
            if (!IsServerReady())
            {
                MessageBox.Show(Properties.Resources.txt_err_snooze_not_connected, Properties.Resources.txt_err_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            SnoozeManager manager = new SnoozeManager(cfg.Logger, cfg);
            if (manager.AlreadySnoozed())
            {
                MessageBox.Show(Properties.Resources.txt_snooze_inprogress, Properties.Resources.txt_snooze_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (!manager.CanSnooze())
            {
                MessageBox.Show(Properties.Resources.txt_err_snooze_max, Properties.Resources.txt_snooze_caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (!manager.SnoozeAgent(snoozeTime))
            {
                MessageBox.Show(Properties.Resources.txt_err_snooze_general, Properties.Resources.txt_err_caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The value comes quoted from Shortcuts and is handed on whole as the opener's arguments.
        /// </summary>
        public static void OpenUrl(AgentConfig cfg, string url)
        {
            // Windows NT platforms open the value with explorer.exe, and every other platform uses
            // xdg-open.
            string opener = Environment.OSVersion.Platform == PlatformID.Win32NT ? "explorer.exe" : "xdg-open";
            Start(opener, url, cfg.Logger);
        }

        /// <summary>
        /// Starts a program by bare name: Windows looks beside KMenu.exe, then on PATH. Gives null
        /// when it cannot be started.
        /// </summary>
        private static Process Start(string fileName, string arguments, Logger logger)
        {
            try
            {
                // With UseShellExecute off, the file is run directly rather than through the
                // shell, so fileName must name a program and not a document or URL.
                return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                // Inventory, restart and reboot pass no logger, so their failures leave no trace
                // in the log.
                if (logger != null)
                {
                    logger.LogMsg("AgentUtils::Start", string.Format("Failed to start {0} {1}: {2}", fileName, arguments, ex.Message));
                }
                return null;
            }
        }
    }
}
