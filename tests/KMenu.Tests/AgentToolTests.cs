/*
 * Checks that each agent menu command starts the agent tool with the right word, by reading the
 * lines appended to agent-commands.txt in the data folder. Inventory, restart and reboot do not
 * wait for the tool, so those checks poll with WaitFor, while deploy waits for the tool to exit.
 */
using System.Windows.Forms;
using KMenu.Properties;
using Xunit;

namespace KMenu.Tests
{
    public class AgentToolTests
    {
        [Fact]
        public void InventoryAndRestartAgentAskTheAgent()
        {
            using (Folders f = new Folders())
            {
                ContextMenuStrip menu = new KContextMenu().Create(f.Config(string.Empty));
                menu.Items["Inventory"].PerformClick();
                Assert.True(Folders.WaitFor(() => f.Read("agent-commands.txt") == "inventory\n"));
                menu.Items["Restart Agent"].PerformClick();
                // The second command is appended, so the file holds both lines in click order.
                Assert.True(Folders.WaitFor(() => f.Read("agent-commands.txt") == "inventory\nrestart\n"));
            }
        }

        [Fact]
        public void UserDeployAsksOnceThenReadsDeployed()
        {
            using (Folders f = new Folders())
            {
                ToolStripMenuItem item = new KContextMenu().CreateUserDeployItem(f.Config(string.Empty));
                item.PerformClick();
                Assert.Equal("deploy\n", f.Read("agent-commands.txt"));
                Assert.Equal(Resources.txt_user_deployed, item.Text);

                // A second click after a successful deploy sends no new command, so the file still
                // holds one line.
                item.PerformClick();
                Assert.Equal("deploy\n", f.Read("agent-commands.txt"));
            }
        }

        [Fact]
        public void UserDeployKeepsItsTextWhenTheAgentToolCannotStart()
        {
            using (Folders f = new Folders())
            {
                ToolStripMenuItem item = new KContextMenu().CreateUserDeployItem(f.Config(string.Empty));
                // Taking the stubs folder off PATH leaves the agent tool unfound, so Start fails
                // and writes its log line.
                Folders.UseStubs(false);
                item.PerformClick();
                // After a failed deploy the item keeps its original text.
                Assert.Equal(Resources.txt_user_deploy, item.Text);
                Assert.Contains("AgentUtils::Start", f.Read(Constants.AGENT_LOG_NAME));
            }
        }

        [Fact]
        public void UserRebootAsksTheAgent()
        {
            using (Folders f = new Folders())
            {
                new KContextMenu().CreateUserRebootItem().PerformClick();
                Assert.True(Folders.WaitFor(() => f.Read("agent-commands.txt") == "reboot\n"));
            }
        }
    }
}
