/*
 * Sends snooze requests to sma_server.py and inspects what it stored under received/<kuid> in the
 * test root. xUnit creates a new instance for every test, so each test gets fresh folders and its
 * own server. Dispose stops that server and then removes the folders. The tests cover the menu
 * path, the greyed item, the daily limit, the reset of an earlier day's count, a failed upload,
 * and a missing kuid or web_url.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace KMenu.Tests
{
    /// <summary>
    /// Each test runs against the SMA stand-in on a free loopback port, with the agent connected,
    /// the tunnel verified and kuid.txt holding K1.
    /// </summary>
    public sealed class SnoozeTests : IDisposable
    {
        readonly Folders f = new Folders();
        readonly Process server;
        readonly int port;

        public SnoozeTests()
        {
            // Port 0 lets the system pick a free port. The listener stops at once so the server
            // can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            this.port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // The server gets the port as its only argument and runs in the test root, which is
            // where the received folder ends up.
            ProcessStartInfo start = new ProcessStartInfo("python3", Path.Combine(Folders.Stubs, "sma_server.py") + " " + this.port);
            start.UseShellExecute = false;
            start.WorkingDirectory = this.f.Root;
            this.server = Process.Start(start);
            // Waits until a TCP connect succeeds, because the server needs a moment to start
            // listening; a SocketException means it is not listening yet.
            Assert.True(Folders.WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", this.port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }));

            this.f.Touch(this.f.Data, Constants.MF_CONNECTED);
            this.f.Touch(this.f.Data, Constants.MF_TUNNEL_VERIFY);
            // K1 matches the received/K1 folder that Received reads from.
            this.f.Touch(this.f.Data, Constants.KUID_FILE_NAME, "K1\n");
        }

        AgentConfig Config(int maxSnooze)
        {
            // max_snooze sets the daily limit each test needs, and web_url points at this test's
            // server.
            return this.f.Config("web_url=http://127.0.0.1:" + this.port + "\nsnooze_enabled=yes\nmax_snooze=" + maxSnooze + "\n");
        }

        string Received()
        {
            string path = Path.Combine(this.f.Root, "received", "K1", Constants.SNOOZE_UPLOAD_FILE_NAME);
            // Null means nothing reached the server.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Dispose()
        {
            this.server.Kill();
            // Waiting after Kill makes sure the server is gone before its working folder is
            // deleted.
            this.server.WaitForExit();
            this.f.Dispose();
        }

        [Fact]
        public void Snooze30FromTheMenuReachesTheServerAndIsCounted()
        {
            AgentConfig cfg = Config(3);
            ToolStripMenuItem snooze = (ToolStripMenuItem)new KContextMenu().Create(cfg).Items["Snooze Agent"];
            Assert.True(snooze.Enabled);

            // The result is read right after the click without WaitFor, so the upload has finished
            // by the time the click returns.
            snooze.DropDownItems["Snooze 30 min"].PerformClick();

            Assert.Equal("{\"snooze\":30}", Received());
            // A fresh manager reads the count from the status file, which shows the count was
            // saved and not only held in memory.
            Assert.Equal(1, new SnoozeManager(cfg.Logger, cfg).Status.SnoozeCount);
            // The marker file holds the snoozed minutes as text.
            Assert.Equal("30", File.ReadAllText(SnoozeManager.GetMarkerFilePath()));
            Assert.True(AgentUtils.IsSnoozed());
        }

        [Fact]
        public void SnoozeAgentItemIsGreyedWhenSnoozingIsOff()
        {
            AgentConfig cfg = this.f.Config("snooze_enabled=no\n");
            // snooze_enabled=no greys out the item.
            Assert.False(new KContextMenu().Create(cfg).Items["Snooze Agent"].Enabled);
        }

        [Fact]
        public void DailyLimitRefusesOnceReached()
        {
            AgentConfig cfg = Config(1);
            SnoozeManager manager = new SnoozeManager(cfg.Logger, cfg);
            Assert.True(manager.CanSnooze());
            Assert.True(manager.SnoozeAgent(15));
            // With max_snooze 1, one successful snooze reaches the limit, and a new manager
            // reading the saved status refuses as well.
            Assert.False(manager.CanSnooze());
            Assert.False(new SnoozeManager(cfg.Logger, cfg).CanSnooze());
        }

        [Fact]
        public void AnEarlierDaysCountIsResetWhenTheManagerIsCreated()
        {
            AgentConfig cfg = Config(1);
            // A status dated yesterday with count 1 would block a limit of 1 if it were not reset.
            SnoozeStatus yesterday = new SnoozeStatus { SnoozeStarted = DateTime.Now.AddDays(-1), SnoozeCount = 1, SnoozeTime = 60 };
            File.WriteAllText(SnoozeManager.GetStatusFilePath(), JsonConvert.SerializeObject(yesterday));

            Assert.True(new SnoozeManager(cfg.Logger, cfg).CanSnooze());
            // The reset count is written back to the status file, not only kept in memory.
            Assert.Equal(0, JsonConvert.DeserializeObject<SnoozeStatus>(File.ReadAllText(SnoozeManager.GetStatusFilePath())).SnoozeCount);
        }

        [Fact]
        public void AFailedUploadLeavesCountAndMarkerUntouched()
        {
            AgentConfig cfg = Config(3);
            // A folder where the upload is to be stored makes the server drop the upload.
            Directory.CreateDirectory(Path.Combine(this.f.Root, "received", "K1", Constants.SNOOZE_UPLOAD_FILE_NAME));
            SnoozeManager manager = new SnoozeManager(cfg.Logger, cfg);

            Assert.False(manager.SnoozeAgent(30));
            // A failed upload saves no count and writes no marker.
            Assert.Equal(0, new SnoozeManager(cfg.Logger, cfg).Status.SnoozeCount);
            Assert.False(manager.AlreadySnoozed());
        }

        [Fact]
        public void NoKuidOrNoWebUrlGivesFalse()
        {
            // This config has no web_url line.
            AgentConfig cfg = this.f.Config("snooze_enabled=yes\nmax_snooze=3\n");
            Assert.False(new SnoozeManager(cfg.Logger, cfg).SnoozeAgent(30));

            cfg = Config(3);
            File.Delete(Path.Combine(this.f.Data, Constants.KUID_FILE_NAME));
            Assert.False(new SnoozeManager(cfg.Logger, cfg).SnoozeAgent(30));

            // Neither case reached the server or wrote a marker.
            Assert.Null(Received());
            Assert.False(File.Exists(SnoozeManager.GetMarkerFilePath()));
        }
    }
}
