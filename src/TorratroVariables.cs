using System;

namespace KMenu
{
    /// <summary>
    /// Expands %NAME% environment variables and $(TORRATRO_WEB_URL) in shortcut values.
    /// </summary>
    public class TorratroVariables
    {
        public TorratroVariables(AgentConfig cfg)
        {
            this.Cfg = cfg;
        }

        private AgentConfig Cfg { get; set; }

        public string Replace(string input)
        {
            return Environment.ExpandEnvironmentVariables(input).Replace("$(TORRATRO_WEB_URL)", this.Cfg.web_url);
        }
    }
}
