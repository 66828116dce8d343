using System;
using System.IO;
using System.Threading;

namespace KMenu
{
    /// <summary>
    /// Appends dated lines to the agent's log file, holding the shared log mutex while it writes.
    /// </summary>
    public class Logger
    {
        private string _logPath;
        private string _appName;

        /// <summary>
        /// An empty path logs to the data folder.
        /// </summary>
        public void Initialize(string logPath, string appName)
        {
            this._logPath = string.IsNullOrEmpty(logPath) ? AgentConfig.GetAppDataPath() : logPath;
            this._appName = appName;
        }

        public void LogMsg(string location, string message)
        {
            // A failed write never stops the program.
            try
            {
                using (Mutex mutex = new Mutex(false, Constants.LOG_MUTEX_NAME))
                {
                    mutex.WaitOne();
                    try
                    {
                        string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}: {3}{4}", DateTime.Now, this._appName, location, message, Environment.NewLine);
                        File.AppendAllText(Path.Combine(this._logPath, Constants.AGENT_LOG_NAME), line);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
