/*
 * Checks that AgentConfig reads key=value lines and falls back to defaults, with a log line, when
 * the file is gone. Also checks that Logger writes one line per message and returns quietly when
 * it cannot write.
 */
using System.IO;
using Xunit;

namespace KMenu.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void AgentConfReadsSettingsAndAMissingFileLeavesDefaults()
        {
            using (Folders f = new Folders())
            {
                // Deleting the user data folder first shows that Load creates it again.
                Directory.Delete(f.UserData);
                // web_url keeps everything after the first "=", the boolean parses regardless of
                // case, and the line with no "=" is skipped without error.
                AgentConfig cfg = f.Config("web_url=http://sma/a=b\nsnooze_enabled=TRUE\nmax_snooze=4\nno pair\n");
                Assert.Equal("http://sma/a=b", cfg.web_url);
                Assert.True(cfg.snooze_enabled);
                Assert.Equal(4, cfg.max_snooze);
                Assert.Equal(f.Data, cfg.data_path);
                Assert.True(Directory.Exists(cfg.user_data_path));

                // "Yes" counts as true, but "on" does not.
                Assert.True(f.Config("snooze_enabled=Yes\n").snooze_enabled);
                Assert.False(f.Config("snooze_enabled=on\n").snooze_enabled);

                File.Delete(Path.Combine(f.Data, Constants.AGENT_CONFIG));
                // A new AgentConfig is used so that no value lingers from the earlier Load.
                cfg = new AgentConfig(cfg.Logger);
                cfg.Load();
                Assert.False(cfg.snooze_enabled);
                Assert.Equal(0, cfg.max_snooze);
                Assert.Null(cfg.web_url);
                Assert.Contains("AgentConfig::Load", f.Read(Constants.AGENT_LOG_NAME));
            }
        }

        [Fact]
        public void LogLinesNameAppAndLocationAndAFailedWriteIsSwallowed()
        {
            using (Folders f = new Folders())
            {
                Logger logger = new Logger();
                logger.Initialize(string.Empty, "KMenu");
                logger.LogMsg("Test::One", "first");
                logger.LogMsg("Test::Two", "second");
                string[] lines = File.ReadAllLines(Path.Combine(f.Data, Constants.AGENT_LOG_NAME));
                Assert.Equal(2, lines.Length);
                // Each line holds the date and time, the app name, the location, a colon and the
                // message. The second call appended rather than replaced.
                Assert.EndsWith(" KMenu Test::Two: second", lines[1]);

                // Logging into a folder that does not exist must return without throwing.
                logger.Initialize(Path.Combine(f.Root, "missing"), "KMenu");
                logger.LogMsg("Test::Three", "lost");
            }
        }
    }
}
