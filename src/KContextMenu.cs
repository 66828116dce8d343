/*
 * Builds the Windows Forms context menus for an agent: a main strip with status, inventory,
 * restart, snooze and about entries, plus separately created user-deploy, user-reboot and
 * shortcuts items that the caller places. Click handlers pass their work on to AgentUtils. Items
 * that need the AgentConfig capture it in lambdas when they are built. The status icon is picked
 * once, when Create runs, so it shows the server and snooze state at that moment only. Shortcut
 * items carry their target in Tag, and LaunchUrl_Click reads it back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace KMenu
{
    class KContextMenu
    {
        /// <summary>
        /// Set while the About dialog is open and cleared when ShowDialog returns, so About_Click
        /// opens at most one dialog from this instance at a time.
        /// </summary>
        bool _isAboutLoaded = false;

        /// <summary>
        /// The snooze submenu is built first into sm and later attached as the Snooze item's
        /// dropdown. Only the five top-level entries go into cm. The status entry has no click
        /// handler, so it only displays state.
        /// </summary>
        public ContextMenuStrip Create(AgentConfig cfg)
        {
            var cm = new ContextMenuStrip();

            // Margins are hidden because the snooze entries never set an image or a check mark.
            var sm = new ContextMenuStrip();
            sm.ShowImageMargin = false;
            sm.ShowCheckMargin = false;
            

            ToolStripMenuItem menuItem = new ToolStripMenuItem();
            menuItem.Name = "Snooze 15 min";
            menuItem.Text = KMenu.Properties.Resources.txt_snooze_15;
            menuItem.Checked = false;
            // Each snooze lambda captures its own minute constant and the cfg passed to Create, so
            // clicking this entry calls SnoozeAgent(15, cfg).
            menuItem.Click += (sender, e) => AgentSnooze_Click(sender, e, 15, cfg);
            sm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = "Snooze 30 min";
            menuItem.Text = KMenu.Properties.Resources.txt_snooze_30;
            menuItem.Checked = false;
            menuItem.Click += (sender, e) => AgentSnooze_Click(sender, e, 30, cfg);
            sm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = "Snooze 60 min";
            menuItem.Text = KMenu.Properties.Resources.txt_snooze_60;
            menuItem.Checked = false;
            menuItem.Click += (sender, e) => AgentSnooze_Click(sender, e, 60, cfg);
            sm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = "Snooze 120 min";
            menuItem.Text = KMenu.Properties.Resources.txt_snooze_120;
            menuItem.Checked = false;
            menuItem.Click += (sender, e) => AgentSnooze_Click(sender, e, 120, cfg);
            sm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = Constants.MENU_NAME_STATUS;
            // status can be connected, disconnected or snoozed
            menuItem.Text = KMenu.Properties.Resources.txt_status;
            // Not ready gives the disconnect image whatever the snooze state. Ready and snoozed
            // gives the snooze image, and ready but not snoozed gives the connect image. The image
            // is not refreshed after this line.
            menuItem.Image = AgentUtils.IsServerReady()? (AgentUtils.IsSnoozed() ?Properties.Resources.img_snooze:Properties.Resources.img_connect): Properties.Resources.img_disconnect;
            cm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = Constants.MENU_NAME_INVENTORY;
            menuItem.Text = KMenu.Properties.Resources.txt_inventory;
            menuItem.Click += new EventHandler(Inventory_Click);
            menuItem.Image = Properties.Resources.img_inventory;
            cm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = Constants.MENU_NAME_RESTART_AGENT;
            menuItem.Text = KMenu.Properties.Resources.txt_restart_agent;
            menuItem.Click += new EventHandler(AgentRestart_Click);
            menuItem.Image = Properties.Resources.img_restart;
            cm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = Constants.MENU_NAME_SNOOZE_AGENT;
            menuItem.Text = KMenu.Properties.Resources.txt_snooze_agent;
            menuItem.Image = Properties.Resources.img_snooze;
            menuItem.DropDown = sm;
            // With snooze_enabled false the entry stays visible but disabled, so its 15 to 120
            // minute dropdown cannot be opened.
            if (!cfg.snooze_enabled)
            {
                menuItem.Enabled = false;
            }
            cm.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem();
            menuItem.Name = Constants.MENU_NAME_ABOUT;
            menuItem.Text = KMenu.Properties.Resources.txt_about;
            menuItem.Click += new EventHandler(About_Click);
            menuItem.Image = Properties.Resources.img_about;
            cm.Items.Add(menuItem);

            return cm;
        }

        /// <summary>
        /// The item is returned unattached. The caller decides where it appears, and the click
        /// lambda keeps cfg for Execute_UserDeploy.
        /// </summary>
        public ToolStripMenuItem CreateUserDeployItem(AgentConfig cfg)
        {
            ToolStripMenuItem menuItem = new ToolStripMenuItem
            {
                Name = Constants.MENU_NAME_USER_DEPLOY,
                Text = KMenu.Properties.Resources.txt_user_deploy
            };

            menuItem.Click += (sender, e) => UserDeploy_Click(sender, e, cfg);
            menuItem.Image = KMenu.Properties.Resources.img_deploy;
            return menuItem;
        }

        public ToolStripMenuItem CreateUserRebootItem()
        {
            ToolStripMenuItem menuItem = new ToolStripMenuItem
            {
                Name = Constants.MENU_NAME_USER_REBOOT,
                Text = KMenu.Properties.Resources.txt_user_reboot
            };

            menuItem.Click += new EventHandler(UserReboot_Click);
            menuItem.Image = Properties.Resources.img_reboot;
            return menuItem;
        }


        /// <summary>
        /// Returns one Shortcuts item whose dropdown holds one entry per pair in
        /// shortcuts.KeyValues. If there are no pairs, the dropdown is empty.
        /// </summary>
        public ToolStripMenuItem CreateShortcutsMenu(Shortcuts shortcuts, AgentConfig cfg)
        {
            var sm = new ContextMenuStrip();
            sm.ShowImageMargin = false;
            sm.ShowCheckMargin = false;

            ToolStripMenuItem menuItem;
            foreach (KeyValuePair<String, String> entry in shortcuts.KeyValues)
            {
                menuItem = new ToolStripMenuItem();
                // The key serves as both the item's Name and its visible text. The value goes into
                // Tag, where LaunchUrl_Click reads it when the item is clicked.
                menuItem.Name = entry.Key;
                menuItem.Text = entry.Key;
                menuItem.Tag = entry.Value;

                menuItem.Checked = false;
                menuItem.Click += (sender, e) => LaunchUrl_Click(sender, e, cfg);
                sm.Items.Add(menuItem);
            }

            menuItem = new ToolStripMenuItem();
            menuItem.Name = Constants.MENU_NAME_SHORTCUTS;
            menuItem.Text = KMenu.Properties.Resources.txt_shortcuts;
            menuItem.Image = Properties.Resources.img_shortcuts;
            menuItem.DropDown = sm;
            return menuItem;
        }

        private void Inventory_Click(object sender, EventArgs e)
        {
            AgentUtils.RunInventory();
        }

        private void AgentRestart_Click(object sender, EventArgs e)
        {
            AgentUtils.RestartAgent();
        }

        private void AgentSnooze_Click(object sender, EventArgs e, int snoozeTime, AgentConfig cfg)
        {
            AgentUtils.SnoozeAgent(snoozeTime, cfg);
        }

        private void UserDeploy_Click(object sender, EventArgs e, AgentConfig cfg)
        {
            var item = (ToolStripMenuItem) sender;
            // The item's own text works as a once-only flag. It changes to the deployed text only
            // when Execute_UserDeploy returns true, so a failed attempt leaves the item clickable
            // for a retry.
            if (string.Compare(item.Text, KMenu.Properties.Resources.txt_user_deployed) != 0)
            {
                // Only allow user to click this once
                if (AgentUtils.Execute_UserDeploy(cfg))
                {
                    item.Text = KMenu.Properties.Resources.txt_user_deployed;
                }
            }
        }

        private void UserReboot_Click(object sender, EventArgs e)
        {
            AgentUtils.Execute_UserReboot();
        }

        private void LaunchUrl_Click(object sender, EventArgs e, AgentConfig cfg)
        {
            var item = (ToolStripMenuItem)sender;
            // Tag holds the shortcut value stored by CreateShortcutsMenu, and it is passed to
            // OpenUrl together with the captured config.
            AgentUtils.OpenUrl(cfg, item.Tag.ToString());
        }

        private void About_Click(object sender, EventArgs e)
        {
            if (!_isAboutLoaded)
            {
                _isAboutLoaded = true;
                // ShowDialog is modal and blocks until the About box closes, so the flag stays
                // true for the whole time the dialog is shown.
                new AboutBox().ShowDialog();
                _isAboutLoaded = false;
            }
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
    }
}
