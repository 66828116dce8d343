/*
 * Starts the built KMenu.exe under mono and checks that it stays up and has loaded its shortcuts.
 * It then creates a KMENU_STOP file in the data folder and expects the program to exit and delete
 * that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace KMenu.Tests
{
    public class StartTests
    {
        [Fact]
        public void KMenuRunsUntilTheStopMarkerAppears()
        {
            using (Folders f = new Folders())
            {
                string stopMarker = Path.Combine(f.Data, "KMENU_STOP");
                // The build's own copy, beside KMenu.exe.config, rather than the test run's shadow copy.
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMenu.exe");
                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\"");
                start.UseShellExecute = false;
                using (Process kmenu = Process.Start(start))
                {
                    // A false result means the program is still running after four seconds.
                    Assert.False(kmenu.WaitForExit(4000));
                    // The line is logged by Shortcuts::Load under the app name KMenu.
                    Assert.Contains("KMenu Shortcuts::Load", f.Read(Constants.AGENT_LOG_NAME));

                    File.WriteAllText(stopMarker, string.Empty);
                    Assert.True(kmenu.WaitForExit(15000));
                    // The program removes the stop marker as it exits.
                    Assert.False(File.Exists(stopMarker));
                }
            }
        }
    }
}
