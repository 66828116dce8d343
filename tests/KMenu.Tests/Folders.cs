/*
 * Gives each test its own root under the temp folder. The root holds the data folder, named by
 * TORRATRO_DATA, and the user data folder under XDG_DATA_HOME. Environment variables are
 * process-wide, so the assembly attribute turns off parallel tests to keep one Folders active at a
 * time. Config writes and loads the agent config, StartTray brings up the tray, and WaitFor pumps
 * Windows Forms messages while polling. Dispose puts the stubs back on PATH and removes the root.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KMenu.Tests
{
    /// <summary>
    /// A fresh data folder and user data folder for one test, with the stand-ins on PATH.
    /// </summary>
    public sealed class Folders : IDisposable
    {
        /// <summary>
        /// Read once, when the class loads and before any test changes PATH, so UseStubs can always
        /// rebuild PATH from it.
        /// </summary>
        static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");
        public static readonly string Stubs = FindStubs();

        /// <summary>
        /// A new GUID for each instance keeps every test's folders apart, even when an earlier
        /// cleanup failed.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "kmenu-" + Guid.NewGuid().ToString("N"));

        public Folders()
        {
            Directory.CreateDirectory(this.Data);
            Directory.CreateDirectory(this.UserData);
            Environment.SetEnvironmentVariable("TORRATRO_DATA", this.Data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(this.Root, "xdg"));
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(Stubs, "browser"));
            UseStubs(true);
        }

        public string Data => Path.Combine(this.Root, "data");
        public string UserData => Path.Combine(this.Root, "xdg", "TORRATRO");

        public static void UseStubs(bool onPath)
        {
            // The stubs folder goes first, so its programs win over system programs of the same
            // name.
            Environment.SetEnvironmentVariable("PATH", onPath ? Stubs + Path.PathSeparator + SystemPath : SystemPath);
        }

        public AgentConfig Config(string agentConf)
        {
            // The file is written before Load, so every call loads exactly this text; an empty
            // string gives an empty config file.
            File.WriteAllText(Path.Combine(this.Data, Constants.AGENT_CONFIG), agentConf);
            Logger logger = new Logger();
            logger.Initialize(string.Empty, "KMenu.Tests");
            AgentConfig cfg = new AgentConfig(logger);
            cfg.Load();
            return cfg;
        }

        /// <summary>
        /// Starts the tray as the program does, after the agent has connected when asked to.
        /// </summary>
        internal ProcessIcon StartTray(bool connected)
        {
            if (connected)
            {
                // The markers are in place before Execute, so the tray starts in the connected
                // state.
                Touch(this.Data, Constants.MF_CONNECTED);
                Touch(this.Data, Constants.MF_TUNNEL_VERIFY);
            }
            ProcessIcon icon = new ProcessIcon();
            icon.Execute();
            return icon;
        }

        internal static NotifyIcon Tray(ProcessIcon icon)
        {
            // Reads the private _notifyIcon field by reflection, so renaming that field breaks
            // every tray test.
            return (NotifyIcon)typeof(ProcessIcon).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon);
        }

        public void Touch(string folder, string name, string text = "")
        {
            File.WriteAllText(Path.Combine(folder, name), text);
        }

        public string Read(string name)
        {
            string path = Path.Combine(this.Data, name);
            // A missing file reads as empty, so a WaitFor condition stays false until the file
            // appears.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        /// <summary>
        /// Pumps the UI queue, so that work the watchers hand to the UI thread runs, until the
        /// condition holds or ten seconds pass.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            // 200 rounds with 50 ms sleeps make up the ten seconds.
            for (int i = 0; i < 200; i++)
            {
                Application.DoEvents();
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public void Dispose()
        {
            UseStubs(true);
            try
            {
                // An IOException, such as one from a file still held open, is ignored, so cleanup
                // does not fail the test.
                Directory.Delete(this.Root, true);
            }
            catch (IOException)
            {
            }
        }

        static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // Trimming a trailing separator makes GetDirectoryName return the parent. For
                // example, "/b/tests/bin/" is trimmed to "/b/tests/bin", which gives "/b/tests".
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(dir, "stubs");
        }
    }
}
