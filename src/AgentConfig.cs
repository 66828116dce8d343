/*
 * Reads the agent's settings into public fields after resolving the shared data folder and
 * creating the per-user folder. Load must run before the fields are read, or they keep their
 * defaults. The injected Logger is used only to report a missing config file.
 */
using System;
using System.IO;

namespace KMenu
{
    /// <summary>
    /// The agent's settings from agent.conf in the data folder, and the data folders themselves.
    /// </summary>
    public class AgentConfig
    {
        /// <summary>
        /// Stays null until Load finds a web_url line, and TorratroVariables substitutes it into
        /// shortcut values.
        /// </summary>
        public string web_url;
        public bool snooze_enabled;
        public int max_snooze;
        public string data_path;
        public string user_data_path;

        public AgentConfig(Logger logger)
        {
            this.Logger = logger;
        }

        public Logger Logger { get; private set; }

        /// <summary>
        /// Lines are name=value, split on the first '=' as shortcuts.conf is. A missing file leaves
        /// the defaults: snoozing off, a limit of 0 and no web URL.
        /// </summary>
        public void Load()
        {
            this.data_path = GetAppDataPath();
            this.user_data_path = GetUserDataPath();
            // Runs before the config check, so the user folder exists even when agent.conf is
            // missing.
            Directory.CreateDirectory(this.user_data_path);

            string path = Path.Combine(this.data_path, Constants.AGENT_CONFIG);
            if (!File.Exists(path))
            {
                this.Logger.LogMsg("AgentConfig::Load", string.Format("agent.conf file does not exist: {0}", path));
                return;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                // A limit of 2 keeps any later '=' in the value, so "a=b=c" gives key "a" and
                // value "b=c".
                var keyvalue = line.Split(new char[] { '=' }, 2);
                if (keyvalue.Length != 2)
                {
                    continue;
                }

                // Keys are matched case-sensitively and untrimmed, unknown keys are ignored, and a
                // repeated key overwrites the earlier value.
                switch (keyvalue[0])
                {
                    case "web_url":
                        this.web_url = keyvalue[1];
                        break;
                    case "snooze_enabled":
                        // Any other value, including an empty one, sets snoozing off.
                        this.snooze_enabled = string.Equals(keyvalue[1], Constants.BOOL_YES, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(keyvalue[1], Constants.BOOL_TRUE, StringComparison.OrdinalIgnoreCase);
                        break;
                    case "max_snooze":
                        // A value that fails to parse sets the limit to 0, replacing any earlier
                        // value.
                        int.TryParse(keyvalue[1], out this.max_snooze);
                        break;
                }
            }
        }

        /// <summary>
        /// TORRATRO_DATA when set, else CommonApplicationData\TORRATRO.
        /// </summary>
        public static string GetAppDataPath()
        {
            string path = Environment.GetEnvironmentVariable("TORRATRO_DATA");
            // An empty variable counts as unset.
            if (!string.IsNullOrEmpty(path))
            {
                return path;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORRATRO");
        }

        public static string GetUserDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORRATRO");
        }
    }
}
