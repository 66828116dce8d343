/*
 * Tracks and performs agent snoozes for the current user. The constructor copies the snooze
 * settings from the config, then loads the persisted status from a JSON file, creating it or
 * resetting it so that a status from an earlier day starts over. SnoozeAgent runs the request
 * path: read the KUID file and web URL, ask the server for an upload URL, strip the XML wrapper
 * from the reply, and POST a JSON snooze request there. Only after that POST succeeds does it bump
 * the status, save it and write the marker file. Status, the status file and the marker file are
 * the state these steps share.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace KMenu
{
    public class SnoozeManager
    {
        /// <summary>
        /// A null config disables snoozing with a limit of 0, but the status file is still loaded
        /// or created; SnoozeAgent later refuses to run without a config.
        /// </summary>
        public SnoozeManager(Logger logger, AgentConfig cfg)
        {
            Logger = logger;
            Cfg = cfg;
            if (cfg != null)
            {
                this.SnoozeEnabled = cfg.snooze_enabled;
                this.MaxSnooze = cfg.max_snooze;
            }
            else 
            { 
                this.SnoozeEnabled = false;
                this.MaxSnooze = 0;
            }

            // LoadStatus returns null when no file exists, and a new status is written at once so
            // the file exists afterwards. A status whose start date is not today has its count
            // cleared and is saved back.
            Status = LoadStatus();
            if (Status == null)
            {
                // do a resest, there was no snooze status file 
                Status = new SnoozeStatus();
                SaveStatus(Status);
            }
            else if (Status.IsResetNeeded())
            {
                Status.Reset();
                SaveStatus(Status);
            }
        }

        public SnoozeStatus Status { get; set; }
        public bool SnoozeEnabled { get; set; }
        public int MaxSnooze { get; set; }
        private Logger Logger { get; set; }

        private AgentConfig Cfg { get; set; }

        public static string GetMarkerFilePath()
        {
            return Path.Combine(AgentConfig.GetUserDataPath(), Constants.MF_SNOOZED);
        }

        public bool AlreadySnoozed()
        {
            return File.Exists(GetMarkerFilePath());
        }

        /// <summary>
        /// A null Status counts as allowed. Otherwise SnoozeCount must be below MaxSnooze: with
        /// MaxSnooze 3, counts 0, 1 and 2 pass and 3 fails. With MaxSnooze 0, as set for a null
        /// config, no snooze is allowed while a status exists.
        /// </summary>
        public bool CanSnooze()
        {
            return (this.Status == null || this.Status.SnoozeCount < MaxSnooze);
        }

        /// <summary>
        /// Returns false before any network call when Logger or Cfg is missing. Local state changes
        /// only after the POST succeeds, so a failed send leaves the count, status file and marker
        /// untouched. The status save and marker write are not wrapped in try/catch, so I/O errors
        /// there propagate to the caller.
        /// </summary>
        public bool SnoozeAgent(int snoozeTime)
        {
            if (this.Logger == null || Cfg == null)
            {
                return false;
            }

            string uploadUrl = GetUploadURL(Constants.SNOOZE_UPLOAD_FILE_NAME);
            if (string.IsNullOrEmpty(uploadUrl))
            {
                Logger.LogMsg("SnoozeManager::SnoozeAgent", "Failed to acquire the upload url");
                return false;
            }

            // Serializes to a JSON object with a single snooze property, e.g. a time of 30 becomes
            // {"snooze":30}.
            SnoozeRequest request = new SnoozeRequest() { snooze = snoozeTime };
            string requestStrIn = JsonConvert.SerializeObject(request);

            // POST the request to the server
            if (!SendSnoozeToK1(uploadUrl, requestStrIn))
            {
                Logger.LogMsg("SnoozeManager::SnoozeAgent", "Failed to send request to K1");
                return false;
            }

            // Update the last snooze time and count for agent
            this.Status.Snooze(snoozeTime);

            // save it to disk
            this.SaveStatus(this.Status);

            // Write out the snoozed marker
            this.WriteMarkerFile(snoozeTime);

            return true;
        }

        public static string GetStatusFilePath()
        {
            return Path.Combine(AgentConfig.GetUserDataPath(), Constants.STATUS_FILE_NAME);
        }

        /// <summary>
        /// Returns null when the file is missing. A file that fails to parse makes JsonConvert
        /// throw, which is not caught here and so surfaces in the constructor.
        /// </summary>
        private SnoozeStatus LoadStatus()
        {
            SnoozeStatus status = null;
            string path = GetStatusFilePath();
            if (!File.Exists(path))
            {
                return status;
            }

            using (StreamReader reader = new StreamReader(path))
            {
                String input = reader.ReadToEnd();
                status = JsonConvert.DeserializeObject<SnoozeStatus>(input);
            }

            return status;
        }

        /// <summary>
        /// Overwrites the whole file with the serialized status each time; earlier content is not
        /// merged.
        /// </summary>
        private void SaveStatus(SnoozeStatus input)
        {
            string path = GetStatusFilePath();
            File.WriteAllText(path, JsonConvert.SerializeObject(input));
        }

        private void WriteMarkerFile(int snoozetime)
        {
            // Create an empty file for use as a signal for IPC
            string path = GetMarkerFilePath();
            // AlreadySnoozed tests only whether this file exists, not what it contains.
            File.WriteAllText(path, snoozetime.ToString());
        }

        /// <summary>
        /// Two-stage lookup: build a query URL from the web URL, KUID and file name, download the
        /// server's reply, then decode it as UTF-8 and unwrap the path element. Each failure is
        /// logged and returns an empty string instead of throwing.
        /// </summary>
        public string GetUploadURL(string filename)
        {
            string urlToFetchUploadPath = BuildUrlToRequestUploadUrl(filename);
            if (string.IsNullOrEmpty(urlToFetchUploadPath))
            {
                Logger.LogMsg("SnoozeManager::GetUploadURL", "Failed to build the upload url");
                return string.Empty;
            }

            byte[] retrievedUrl = null;

            try
            {
                string logMsg = $"Getting upload URL from [{urlToFetchUploadPath}]";
                Logger.LogMsg("SnoozeManager::GetUploadURL ", logMsg);
                using (WebClient client = new WebClient())
                {
                    // ServicePointManager settings are process-wide, so they also apply to the
                    // later UploadData call in SendSnoozeToK1 and to any other web request in the
                    // process. The callback accepts a certificate only when no policy errors were
                    // reported.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; };
                    retrievedUrl = client.DownloadData(urlToFetchUploadPath);
                }
            }
            catch (Exception ex)
            {
                var logMsg = $"Caught exception [{ex}]";
                Logger.LogMsg("SnoozeManager::GetUploadURL: ", logMsg);
                return string.Empty;
            }

            if (retrievedUrl == null)
            {
                Logger.LogMsg("SnoozeManager::GetUploadURL", "Built upload url, but FAILED to fetch the upload path from server");
                var logMsg = $"                              while attempting to download [{urlToFetchUploadPath}]";
                Logger.LogMsg("SnoozeManager::GetUploadURL", logMsg);
                return string.Empty;
            }
            
            var encoding = new UTF8Encoding();
            string urlAsString = encoding.GetString(retrievedUrl, 0, retrievedUrl.Length);
            return CleanUpUrl(urlAsString);
        }

        /// <summary>
        /// The KUID is checked before the web URL, so when both are missing only the KUID failure
        /// is logged. The query string carries METHOD=getuploadpath, the KUID and the file name,
        /// appended without URL-encoding.
        /// </summary>
        private string BuildUrlToRequestUploadUrl(string filename)
        {
            string kuid = GetKuid();
            string webUrl = GetWebUrl();
            if (string.IsNullOrEmpty(kuid))
            {
                Logger.LogMsg("SnoozeManager::BuildUploadUrl", "FAILED to get kuid!");
                return string.Empty;
            }
            else if (string.IsNullOrEmpty(webUrl))
            {
                Logger.LogMsg("SnoozeManager::BuildUploadUrl", "FAILED to get webUrl!");
                return string.Empty;
            }

            return webUrl + "/service/kbot_service_notsoap.php?METHOD=getuploadpath&KUID=" + kuid + "&FILENAME=" + filename;
        }

        /// <summary>
        /// Null becomes empty, so callers need only the IsNullOrEmpty check; this still requires
        /// Cfg itself to be non-null.
        /// </summary>
        private string GetWebUrl()
        {
            return (string.IsNullOrEmpty(Cfg.web_url) ? string.Empty : Cfg.web_url);
        }

        /// <summary>
        /// Reads the KUID from the app data path, not the user data path used for the status and
        /// marker files, and returns the first line as is. An empty first line yields empty, which
        /// BuildUrlToRequestUploadUrl treats as missing.
        /// </summary>
        private string GetKuid()
        {
            string idPath = Path.Combine(AgentConfig.GetAppDataPath(), Constants.KUID_FILE_NAME);
            if (!File.Exists(idPath))
            {
                string logMsg = $"KUID file does not exist: {idPath}";
                Logger.LogMsg("SnoozeManager::GetKuid", logMsg);
                return string.Empty;
            }

            string[] idFileContents = File.ReadAllLines(idPath);
            if (idFileContents.Length == 0)
            {
                string logMsg = $"Nothing in the  KUID file: {idPath}";
                Logger.LogMsg("SnoozeManager::GetKuid", logMsg);
                return string.Empty;
            }

            return idFileContents[0];
        }

        /// <summary>
        /// Removes every occurrence of the opening and closing path tags and turns &amp;amp; back
        /// into &amp;, keeping any surrounding text. Example: &lt;path
        /// xsi:type="xsd:string"&gt;a?x=1&amp;amp;y=2&lt;/path&gt; becomes a?x=1&amp;y=2. A reply
        /// without the opening tag yields empty.
        /// </summary>
        private string CleanUpUrl(string input)
        {
            string searchStr = "<path xsi:type=\"xsd:string\">";
            string searchStrEnd = "</path>";

            if (string.IsNullOrEmpty(input))
            {
                Logger.LogMsg("SnoozeManager::CleanUpUrl", "Invalid Arguments (input is blank)");
                return string.Empty;
            }

            string cleanedUrl;
            try
            {
                if (input.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    cleanedUrl = input.Replace(searchStr, string.Empty).Replace("&amp;", "&").Replace(searchStrEnd, string.Empty);
                }
                else
                {
                    string logMsg = $"Invalid Arguments (input missing expected xml tags: {input}";
                    Logger.LogMsg("SnoozeManager::CleanUpUrl", logMsg);
                    cleanedUrl = string.Empty;
                }
            }
            catch (Exception)
            {
                string logMsg = $"Invalid Arguments (input missing expected xml tags: {input}";
                Logger.LogMsg("SnoozeManager::CleanUpUrl", logMsg);
                return string.Empty;
            }

            return cleanedUrl;
        }

        /// <summary>
        /// Sends the message as UTF-8 bytes with a JSON content type, and UploadData uses POST by
        /// default. Any exception, including WebClient's exception for a non-success HTTP status,
        /// is logged and reported as false; the response body is ignored.
        /// </summary>
        private bool SendSnoozeToK1(string uploadUrl, string message)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            byte[] payload = encoding.GetBytes(message);

            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.UploadData(uploadUrl, payload);
                }
            }
            catch (Exception)
            {
                Logger.LogMsg("SnoozeManager::SendSnoozeToK1", "Failure to send message to K1, agent might not be connected");
                return false;
            }

            return true;
        }
    }
}
