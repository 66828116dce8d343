/*
 * Checks three things: that Shortcuts reads name=value lines and quotes each value, that the
 * context menu builds a submenu in file order whose items open the expanded value, and that the
 * running tray adds and drops that submenu as the shortcuts file appears and disappears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace KMenu.Tests
{
    public class ShortcutsTests
    {
        [Fact]
        public void ShortcutsSubmenuOpensTheExpandedUrl()
        {
            using (Folders f = new Folders())
            {
                // Set before loading and clicking, so %KMENU_TEST_HOST% expands from the process
                // environment.
                Environment.SetEnvironmentVariable("KMENU_TEST_HOST", "docs.example");
                AgentConfig cfg = f.Config("web_url=http://127.0.0.1:8080\n");
                // One value uses $(TORRATRO_WEB_URL) and the other a %NAME% variable, covering
                // both expansions.
                f.Touch(f.Data, Constants.SHORTCUTS_CONFIG, "Portal=$(TORRATRO_WEB_URL)/userui\nDocs=http://%KMENU_TEST_HOST%/help\n");
                Shortcuts shortcuts = new Shortcuts(cfg);
                shortcuts.Load();

                ToolStripMenuItem menu = new KContextMenu().CreateShortcutsMenu(shortcuts, cfg);
                // Items take the keys as their text and keep the file's order.
                Assert.Equal(new[] { "Portal", "Docs" }, menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));

                menu.DropDownItems["Portal"].PerformClick();
                // opened-urls.txt gets one line per opened URL, with no quotes left around it.
                Assert.True(Folders.WaitFor(() => f.Read("opened-urls.txt") == "http://127.0.0.1:8080/userui\n"));
                menu.DropDownItems["Docs"].PerformClick();
                // The second URL is appended after the first.
                Assert.True(Folders.WaitFor(() => f.Read("opened-urls.txt").EndsWith("\nhttp://docs.example/help\n")));
            }
        }

        [Fact]
        public void SubmenuComesWithTheFileAndGoesWithIt()
        {
            using (Folders f = new Folders())
            using (ProcessIcon icon = f.StartTray(false))
            {
                ToolStripItemCollection items = Folders.Tray(icon).ContextMenuStrip.Items;
                // With no shortcuts file at start, the tray shows no Shortcuts item.
                Assert.False(items.ContainsKey("Shortcuts"));

                // Written beside it and moved in whole, as a provisioner would.
                f.Touch(f.Data, "shortcuts.new", "Portal=http://portal\n");
                File.Move(Path.Combine(f.Data, "shortcuts.new"), Path.Combine(f.Data, Constants.SHORTCUTS_CONFIG));
                // Once the file is picked up, the submenu appears directly after Snooze Agent.
                Assert.True(Folders.WaitFor(() => items.IndexOfKey("Shortcuts") == items.IndexOfKey("Snooze Agent") + 1));

                File.Delete(Path.Combine(f.Data, Constants.SHORTCUTS_CONFIG));
                Assert.True(Folders.WaitFor(() => !items.ContainsKey("Shortcuts")));
            }
        }

        [Fact]
        public void LoadSkipsLinesWithoutEqualsKeepsEqualsInValuesAndQuotesEachValue()
        {
            using (Folders f = new Folders())
            {
                Shortcuts shortcuts = new Shortcuts(f.Config(string.Empty));
                // With no file, Load returns false.
                Assert.False(shortcuts.Load());

                // The first line has no "=" and is skipped. Search keeps its own "=" signs, Quoted
                // is already quoted and is not quoted twice, and Empty becomes a bare pair of
                // quotes.
                f.Touch(f.Data, Constants.SHORTCUTS_CONFIG, "# no pair here\nSearch=http://s/?a=1&b=2\nQuoted=\"C:\\x y\"\nEmpty=\n");
                Assert.True(shortcuts.Load());
                Assert.Equal(new[]
                {
                    new KeyValuePair<string, string>("Search", "\"http://s/?a=1&b=2\""),
                    new KeyValuePair<string, string>("Quoted", "\"C:\\x y\""),
                    new KeyValuePair<string, string>("Empty", "\"\""),
                }, shortcuts.KeyValues);
            }
        }
    }
}
