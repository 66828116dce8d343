/*
 * Reads shortcuts.conf from the app data folder into an ordered list of names paired with
 * double-quoted values for the tray menu. The constructor fixes the file path and takes the logger
 * from the config, and Load fills KeyValues and can be called again to reread the file.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace KMenu
{

    public class Shortcuts
    {

        //  Constructor
        public Shortcuts(AgentConfig inputCfg)
        {
            // Reset runs first because it clears Logger, which the following lines then set from
            // the config.
            Reset();
            this.Cfg    = inputCfg;
            this.Logger = Cfg.Logger;
            TorratroVars    = new TorratroVariables(Cfg);
        }


        //  Property to return a Key-Value Pair set
        public List<KeyValuePair<string, string>> KeyValues { get; set; }

        //  Underlying member variables
        private AgentConfig Cfg { get; set; }
        private Logger Logger { get; set; }
        private string CfgFilePath { get; set; }
        private TorratroVariables TorratroVars { get; set; }

        /// <summary>
        /// Returns false without touching KeyValues when there is no logger or no file. Otherwise
        /// KeyValues is replaced by a fresh list, so entries from an earlier load do not
        /// accumulate.
        /// </summary>
        public bool Load() 
        {
            if (this.Logger == null)
            {
                return false;
            }

            if (!File.Exists(CfgFilePath))
            {
                string log_msg = string.Format("shortcuts.conf file does not exist: {0}", CfgFilePath);
                this.Logger.LogMsg("Shortcuts::Load", log_msg);
                return false;
            }

            //  allocate key-value pair holding area
            KeyValues = new List<KeyValuePair<string, string>>();
            if (KeyValues == null)
            {
                this.Logger.LogMsg("Shortcuts::Load", "Could not allocate a key/value pair collections");
                return false;
            }

            // open file
            StreamReader s = new StreamReader(CfgFilePath);


            //  read data
            string line = string.Empty;

            while ((line = s.ReadLine()) != null)
            {
                // Splitting at the first '=' keeps any later '=' in the value: Name=a=b gives key
                // Name and value a=b. Lines without '=' are skipped.
                var keyvalue = line.Split(new char[] { '=' }, 2);

                if (keyvalue.Length == 2)
                {
                    // The value is wrapped in double quotes unless they are already there, so
                    // C:\app.exe becomes "C:\app.exe". An empty value gets one quote from the
                    // first test and, being one character long, a second from the next, giving "".
                    string field = TorratroVars.Replace(keyvalue[1]);
                    if (field.Length == 0 || field[0] != '\"')
                    {
                        field = "\"" + field;
                    }
                    if (field.Length == 1 || field[field.Length - 1] != '\"')
                    {
                        field = field + "\"";
                    }

                    KeyValues.Add(new KeyValuePair<string, string>(keyvalue[0], field));
                }
            }

            s.Close();
            return true;
        }


        //  Reset members
        private void Reset()
        {
            this.Logger = null;
            string appdata_path = AgentConfig.GetAppDataPath();
            CfgFilePath = Path.Combine(appdata_path, Constants.SHORTCUTS_CONFIG);
        }

    }
}
