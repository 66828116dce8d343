/*
 * Shows a tray icon whose image, status entry and context-menu items follow marker files in the
 * agent's data folders. Execute loads the logger and config, builds the menu and applies the
 * starting state read through AgentUtils. It then arms one FileSystemWatcher per marker file. Most
 * handlers update a cached boolean and then call ChangeIcon, ChangeStatus and the Add or Remove
 * menu methods, which read those booleans together to decide what to show. The menu-present flags
 * record what has been inserted, so repeated adds or removes do nothing, and creating the stop
 * marker ends the application.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace KMenu
{
    internal class ProcessIcon : IDisposable
    {
        /// <summary>
        /// File name whose creation in the data folder makes the app exit; a leftover copy in the
        /// app data folder is deleted at startup.
        /// </summary>
        private const string _stopMarker = "KMENU_STOP";
        /// <summary>
        /// Balloon display time in milliseconds, passed to ShowBalloonTip for both the user deploy
        /// and the user reboot notices.
        /// </summary>
        private const int kNotifyTimeout = 30000;    // 30 seconds
        /// <summary>
        /// Pause in milliseconds before the single retry of _shortcuts.Load in AddShortcutsMenu.
        /// </summary>
        private const int kSleepAmount = 100;        // 100 msec

        private NotifyIcon _notifyIcon;
        /// <summary>
        /// One watcher per marker file. SetupConnectionMonitor gives each its folder and filter,
        /// and Dispose releases them together.
        /// </summary>
        private FileSystemWatcher _fswConnected;
        private FileSystemWatcher _fswStop;
        private FileSystemWatcher _fswSnooze;
        private FileSystemWatcher _fswUserDeploy;
        private FileSystemWatcher _fswUserReboot;
        private FileSystemWatcher _fswShortcuts;
        private FileSystemWatcher _fswTunnelVerify;

        /// <summary>
        /// Cached marker state. The constructor seeds it, the watcher handlers keep it current, and
        /// ChangeIcon, ChangeStatus and the Add methods all read it.
        /// </summary>
        private bool _connected;
        private bool _tunnel_verified;
        private bool _snoozed;
        private bool _user_deploy;
        private bool _user_reboot;
        /// <summary>
        /// True while the matching item is in the context menu, so each Add returns early when it
        /// is set and each Remove returns early when it is clear, which keeps the menu free of
        /// duplicates.
        /// </summary>
        private bool _shortcuts_menu_present;
        private bool _ud_menu_present;
        private bool _ur_menu_present;

        private AgentConfig _config;
        private Logger _logger;

        private Shortcuts _shortcuts;

        public ProcessIcon()
        {
            _notifyIcon = new NotifyIcon();
            _fswConnected = new FileSystemWatcher();
            _fswStop = new FileSystemWatcher();
            _fswSnooze = new FileSystemWatcher();
            _fswUserDeploy = new FileSystemWatcher();
            _fswUserReboot = new FileSystemWatcher();
            _fswShortcuts = new FileSystemWatcher();
            _fswTunnelVerify = new FileSystemWatcher();

            // Starting state is read here, before Execute builds the menu, so Execute can choose
            // which optional items to add. The present flags start false because no menu exists
            // yet.
            _connected = AgentUtils.IsConnected();
            _tunnel_verified = AgentUtils.IsTunnelVerified();
            _snoozed = AgentUtils.IsSnoozed();
            _user_deploy = AgentUtils.IsUserDeploy();
            _user_reboot = AgentUtils.IsUserReboot();
            _ud_menu_present = false;
            _ur_menu_present = false;
            _shortcuts_menu_present = false;
        }

        public void Dispose()
        {
            // The icon is hidden before it is disposed so the tray does not keep a stale entry,
            // and then each watcher is released.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _fswConnected.Dispose();
            _fswStop.Dispose();
            _fswSnooze.Dispose();
            _fswUserDeploy.Dispose();
            _fswUserReboot.Dispose();
            _fswShortcuts.Dispose();
            _fswTunnelVerify.Dispose();
        }

        /// <summary>
        /// Order matters here. The config must be loaded before Shortcuts and the menu are built
        /// from it. ContextMenuStrip must be assigned before ChangeStatus, the Add methods and
        /// SetupConnectionMonitor, because they index into it or use it as the watchers'
        /// SynchronizingObject.
        /// </summary>
        public void Execute()
        {
            _logger = new Logger();
            if(_logger == null) return;

            _logger.Initialize(string.Empty, "KMenu");

            _config = new AgentConfig(_logger);
            if(_config == null) return;

            _config.Load();

            _shortcuts = new Shortcuts(_config);
            if (_shortcuts == null) return;

            // Clears any stop marker left in the app data folder before the watchers are armed.
            RemoveStopMarker();

            // The icon is set before Visible so the tray entry first appears with the image that
            // matches the state.
            ChangeIcon();
            _notifyIcon.Text = KMenu.Properties.Resources.txt_description;
            _notifyIcon.Visible = true;
            _notifyIcon.ContextMenuStrip = new KContextMenu().Create(_config);

            ChangeStatus();
            AddShortcutsMenu();
            // Deploy pending but disconnected adds nothing here, and Connection_Created or
            // TunnelVerify_Event adds the item later. AddUserDeployMenu also refuses while
            // snoozed.
            if (_user_deploy && _connected && _tunnel_verified)
            {
                AddUserDeployMenu();
            }
            // Deploy takes precedence, so the reboot item is offered only when no deploy is
            // pending. AddUserRebootMenu adds its own connection, tunnel and snooze checks.
            if(_user_reboot && !_user_deploy)
            {
                AddUserRebootMenu();
            }

            SetupConnectionMonitor();
        }


        /// <summary>
        /// Set the icon visibility
        /// </summary>
        /// <param name="visible">Show or hide the icon</param>
        public void Visible(bool visible)
        {
            this._notifyIcon.Visible = visible;
        }

        /// <summary>
        /// Deletes the stop marker from the app data folder if it is present; a missing file is
        /// simply skipped. This runs at startup and from Stop_Created.
        /// </summary>
        private void RemoveStopMarker()
        {
            string stopMarkerFullPath = Path.Combine(AgentConfig.GetAppDataPath(), _stopMarker);
            if (File.Exists(stopMarkerFullPath))
            {
                File.Delete(stopMarkerFullPath);
            }
        }

        /// <summary>
        /// Each watcher gets its folder, filter and handlers first, and events are enabled only at
        /// the end, so no event can arrive before its handler is attached.
        /// </summary>
        private void SetupConnectionMonitor()
        {
            //  Stop monitor
            _fswStop.Path = _config.data_path;
            _fswStop.Filter = _stopMarker;
            _fswStop.Created += new FileSystemEventHandler(Stop_Created);

            //  Connection monitor
            _fswConnected.Path = _config.data_path;
            _fswConnected.Filter = Constants.MF_CONNECTED;
            _fswConnected.Created += new FileSystemEventHandler(Connection_Created);
            _fswConnected.Deleted += new FileSystemEventHandler(Connection_Deleted);

            //  TunnelVerify monitor
            _fswTunnelVerify.Path = _config.data_path;
            _fswTunnelVerify.Filter = Constants.MF_TUNNEL_VERIFY;
            _fswTunnelVerify.Created += new FileSystemEventHandler(TunnelVerify_Event);
            _fswTunnelVerify.Deleted += new FileSystemEventHandler(TunnelVerify_Event);
            _fswTunnelVerify.Renamed += new RenamedEventHandler(TunnelVerify_Event);

            //  Snooze monitor
            _fswSnooze.Path = _config.user_data_path;
            // Snooze, user deploy and user reboot markers are watched in the per-user folder,
            // while the others are in the shared data folder.
            _fswSnooze.Filter = Constants.MF_SNOOZED;
            _fswSnooze.Created += new FileSystemEventHandler(Snooze_Created);
            _fswSnooze.Deleted += new FileSystemEventHandler(Snooze_Deleted);

            //  Shortcuts monitor
            _fswShortcuts.Path = _config.data_path;
            // This watcher gets no SynchronizingObject, so its handlers run on a worker thread.
            // AddShortcutsMenu and RemoveShortcutsMenu move themselves onto the UI thread with
            // BeginInvoke.
            _fswShortcuts.Filter = Constants.SHORTCUTS_CONFIG;
            _fswShortcuts.Created += new FileSystemEventHandler(Shortcuts_Created);
            _fswShortcuts.Deleted += new FileSystemEventHandler(Shortcuts_Deleted);
            _fswShortcuts.Renamed += new RenamedEventHandler(Shortcuts_Renamed);

            // Install requested monitor
            _fswUserDeploy.Path = _config.user_data_path;
            _fswUserDeploy.Filter = Constants.MF_USER_DEPLOY;
            _fswUserDeploy.Created += new FileSystemEventHandler(UserDeploy_Created);
            _fswUserDeploy.Deleted += new FileSystemEventHandler(UserDeploy_Deleted);

            // Reboot requested monitor
            _fswUserReboot.Path = _config.user_data_path;
            _fswUserReboot.Filter = Constants.MF_USER_REBOOT;
            _fswUserReboot.Created += new FileSystemEventHandler(UserReboot_Created);
            _fswUserReboot.Deleted += new FileSystemEventHandler(UserReboot_Deleted);

            // The handlers that change the icon, status or menu run on the UI thread, one at a time.
            _fswStop.SynchronizingObject = _notifyIcon.ContextMenuStrip;
            _fswConnected.SynchronizingObject = _notifyIcon.ContextMenuStrip;
            _fswTunnelVerify.SynchronizingObject = _notifyIcon.ContextMenuStrip;
            _fswSnooze.SynchronizingObject = _notifyIcon.ContextMenuStrip;
            _fswUserDeploy.SynchronizingObject = _notifyIcon.ContextMenuStrip;
            _fswUserReboot.SynchronizingObject = _notifyIcon.ContextMenuStrip;

            // Listen for Events
            _fswConnected.EnableRaisingEvents = true;
            _fswTunnelVerify.EnableRaisingEvents = true;
            _fswStop.EnableRaisingEvents = true;
            _fswSnooze.EnableRaisingEvents = true;
            _fswUserDeploy.EnableRaisingEvents = true;
            _fswUserReboot.EnableRaisingEvents = true;
            _fswShortcuts.EnableRaisingEvents = true;
        }

        //  AMP_CONNECTED file created
        private void Connection_Created(Object sender, FileSystemEventArgs e)
        {
            // Being connected alone does not show the request items. Each Add method still needs a
            // verified tunnel, no snooze and its own request flag.
            _connected = true;
            ChangeStatus();
            ChangeIcon();
            AddUserDeployMenu();
            AddUserRebootMenu();
        }

        //  AMP_CONNECTED file deleted
        private void Connection_Deleted(Object sender, FileSystemEventArgs e)
        {
            // Losing the connection removes both request items whatever their request flags, which
            // are kept for a later reconnect.
            _connected = false;
            ChangeStatus();
            ChangeIcon();
            RemoveUserDeployMenu();
            RemoveUserRebootMenu();
        }

        //  TUNNEL_VERIFY event
        private void TunnelVerify_Event(Object sender, FileSystemEventArgs e)
        {
            // Created, deleted and renamed events all land here, and a rename can move the file
            // either to or from this name. The file's presence is therefore read directly instead
            // of trusting the event type.
            bool tunnel_verified = File.Exists(Path.Combine(_config.data_path, Constants.MF_TUNNEL_VERIFY));

            // bail if we have not changed
            if (_tunnel_verified == tunnel_verified)
            {
                return;
            }

            _tunnel_verified = tunnel_verified;

            ChangeStatus();
            ChangeIcon();
            // Both Adds are tried after verification, and each applies its own conditions. The
            // reboot item is skipped while a deploy is pending.
            if (_tunnel_verified)
            {
                AddUserDeployMenu();
                AddUserRebootMenu();
            }
            else
            {
                RemoveUserDeployMenu();
                RemoveUserRebootMenu();
            }
        }

        //  AMP_SNOOZED file created
        private void Snooze_Created(Object sender, FileSystemEventArgs e)
        {
            // Snoozing hides both request items but keeps their request flags, so Snooze_Deleted
            // can add them back.
            _snoozed = true;
            ChangeStatus();
            ChangeIcon();
            RemoveUserDeployMenu();
            RemoveUserRebootMenu();
        }

        //  AMP_SNOOZED file deleted
        private void Snooze_Deleted(Object sender, FileSystemEventArgs e)
        {
            _snoozed = false;
            ChangeStatus();
            ChangeIcon();
            AddUserDeployMenu();
            AddUserRebootMenu();
        }

        //  KACEPATCH_USER_DEPLOY file created
        private void UserDeploy_Created(Object sender, FileSystemEventArgs e)
        {
            // The balloon shows on every creation of the marker, before any connection or snooze
            // check, while the menu item still waits for those conditions.
            _notifyIcon.ShowBalloonTip(kNotifyTimeout, 
                KMenu.Properties.Resources.txt_user_deploy_notify_title, 
                KMenu.Properties.Resources.txt_user_deploy_notify_msg, 
                ToolTipIcon.Info);
            
            _user_deploy = true;
            // The reboot item is removed first because AddUserRebootMenu will not add while a
            // deploy is pending, so the deploy item takes its place.
            RemoveUserRebootMenu();
            AddUserDeployMenu();
            ChangeIcon();
        }

        //  KACEPATCH_USER_DEPLOY file deleted
        private void UserDeploy_Deleted(Object sender, FileSystemEventArgs e)
        {
            // Once the deploy request clears, a reboot request that is still pending gets its item
            // back.
            _user_deploy = false;
            RemoveUserDeployMenu();
            ChangeIcon();
            AddUserRebootMenu();
        }

        //  KACEPATCH_USER_REBOOT file created
        private void UserReboot_Created(Object sender, FileSystemEventArgs e)
        {
            // The item appears only if connected, verified, not snoozed and with no deploy
            // pending. The balloon is shown regardless.
            _user_reboot = true;
            AddUserRebootMenu();
            ChangeIcon();
            _notifyIcon.ShowBalloonTip(kNotifyTimeout, 
                KMenu.Properties.Resources.txt_user_reboot_notify_title, 
                KMenu.Properties.Resources.txt_user_reboot_notify_msg, 
                ToolTipIcon.Info);
        }

        //  KACEPATCH_USER_REBOOT file deleted
        private void UserReboot_Deleted(Object sender, FileSystemEventArgs e)
        {
            _user_reboot = false;
            RemoveUserRebootMenu();
            ChangeIcon();
        }

        //  Stop marker created, so exit
        private void Stop_Created(Object sender, FileSystemEventArgs e)
        {
            // The icon is cleared and hidden before Application.Exit ends the message loop so no
            // dead icon remains in the tray, and the marker is deleted through RemoveStopMarker.
            _notifyIcon.Icon = null;
            _notifyIcon.Visible = false;
            RemoveStopMarker();
            Application.Exit();
        }

        //  shortcuts.conf file created
        private void Shortcuts_Created(Object sender, FileSystemEventArgs e)
        {
            // Runs on a worker thread, and AddShortcutsMenu moves itself onto the UI thread.
            AddShortcutsMenu();
        }

        //  shortcuts.conf file deleted
        private void Shortcuts_Deleted(Object sender, FileSystemEventArgs e)
        {
            RemoveShortcutsMenu();
        }

        //  shortcuts.conf file renamed
        private void Shortcuts_Renamed(Object source, RenamedEventArgs e)
        {
            // A rename onto shortcuts.conf is treated like a creation. If the menu is already
            // present, AddShortcutsMenu returns without reloading.
            AddShortcutsMenu();
        }

        //  Change icon to connected, disconnected, etc
        private void ChangeIcon()
        {
            // Disconnected or unverified overrides everything else. Otherwise snooze beats a
            // pending request. For example, connected, verified, not snoozed and reboot pending
            // gives TORRATRO_Alert, and the same state but snoozed gives TORRATRO_Snoozed.
            _notifyIcon.Icon = _connected && _tunnel_verified ?
                (_snoozed ? KMenu.Properties.Resources.TORRATRO_Snoozed
                    : (_user_deploy || _user_reboot ? KMenu.Properties.Resources.TORRATRO_Alert
                    : KMenu.Properties.Resources.TORRATRO_Connected ))
                : KMenu.Properties.Resources.TORRATRO_Disconnected;
        }

        //  Change status on first entry in context menu
        private void ChangeStatus()
        {
            // The status item is looked up by key each time because inserted items shift
            // positions. Its image follows the same order as ChangeIcon but has no alert state.
            int item = _notifyIcon.ContextMenuStrip.Items.IndexOfKey(Constants.MENU_NAME_STATUS);
            _notifyIcon.ContextMenuStrip.Items[item].Image = _connected && _tunnel_verified ?
                (_snoozed ? KMenu.Properties.Resources.img_snooze
                    : KMenu.Properties.Resources.img_connect)
                : KMenu.Properties.Resources.img_disconnect;
        }

        //  Add User Deploy item to context menu
        private void AddUserDeployMenu()
        {
            // The flag and conditions are checked before marshaling. Off the UI thread the call is
            // queued with BeginInvoke and repeats every check on the UI thread.
            if (_ud_menu_present)
            {
                return;
            }

            if (_connected && _tunnel_verified && !_snoozed && _user_deploy)
            {
                if (_notifyIcon.ContextMenuStrip.InvokeRequired)
                {
                    _notifyIcon.ContextMenuStrip.BeginInvoke(((MethodInvoker)(AddUserDeployMenu)));
                    return;
                }

                // Inserting at the About entry's index places the new item just above About.
                int item = _notifyIcon.ContextMenuStrip.Items.IndexOfKey(Constants.MENU_NAME_ABOUT);
                ToolStripMenuItem ud_menu = new KContextMenu().CreateUserDeployItem(_config);
                if (ud_menu != null)
                {
                    _notifyIcon.ContextMenuStrip.Items.Insert(item, ud_menu);
                    _ud_menu_present = true;
                }
            }
        }

        // add the the user reboot item to the menu
        private void AddUserRebootMenu()
        {
            if(_ur_menu_present)
            {
                return;
            }

            if (_connected && _tunnel_verified && !_snoozed && !_user_deploy && _user_reboot)
            {
                if (_notifyIcon.ContextMenuStrip.InvokeRequired)
                {
                    _notifyIcon.ContextMenuStrip.BeginInvoke(((MethodInvoker)(AddUserRebootMenu)));
                    return;
                }

                int item = _notifyIcon.ContextMenuStrip.Items.IndexOfKey(Constants.MENU_NAME_ABOUT);
                ToolStripMenuItem ur_menu = new KContextMenu().CreateUserRebootItem();
                if (ur_menu != null)
                {
                    _notifyIcon.ContextMenuStrip.Items.Insert(item, ur_menu);
                    _ur_menu_present = true;
                }
            }
        }

        //  Add Shortcuts item to context menu
        private void AddShortcutsMenu()
        {
            // Marshaling comes before the flag check, so the flag is read and set only on the UI
            // thread even though the shortcuts watcher raises events on a worker thread.
            if (_notifyIcon.ContextMenuStrip.InvokeRequired)
            {
                _notifyIcon.ContextMenuStrip.BeginInvoke(((MethodInvoker)(AddShortcutsMenu)));
                return;
            }

            if(_shortcuts_menu_present)
            {
                return;
            }

            //  Shortcuts menu goes right after Snooze Agent
            int item = _notifyIcon.ContextMenuStrip.Items.IndexOfKey(Constants.MENU_NAME_SNOOZE_AGENT);
            // If no item has the snooze key, IndexOfKey gives -1 and the increment makes the
            // position 0, the top of the menu.
            item++;


            // A single retry after kSleepAmount covers a file that is still being written when the
            // watcher fires. A second failure is only logged, and the method goes on with whatever
            // KeyValues holds.
            try
            {
                _shortcuts.Load();
            }
            catch (Exception)
            {
                _logger.LogMsg("ProcessIcon::AddShortcutsMenu", "Exception occurred, assuming write lock by provisioner.  Delaying and trying again");

                System.Threading.Thread.Sleep(kSleepAmount);
                try
                {
                    _shortcuts.Load();
                }
                catch (Exception)
                {
                    _logger.LogMsg("ProcessIcon::AddShortcutsMenu", "Exception #2 occurred, Just failing now");
                }
            }


            // Nothing is inserted when KeyValues is null or empty, and the flag stays clear so a
            // later create or rename can try again.
            if (_shortcuts.KeyValues != null && _shortcuts.KeyValues.Count > 0)
            { 
                ToolStripMenuItem shortcuts_menu = new KContextMenu().CreateShortcutsMenu(_shortcuts, _config);
                if (shortcuts_menu != null)
                {
                    _notifyIcon.ContextMenuStrip.Items.Insert(item, shortcuts_menu);
                    _shortcuts_menu_present = true;
                }
            }
        }

        //  Remove User Deploy item from context menu
        private void RemoveUserDeployMenu()
        {
            // A missing item is tolerated, and the flag is cleared anyway so a later Add can
            // insert again.
            if(!_ud_menu_present)
            {
                return;
            }

            if (_notifyIcon.ContextMenuStrip.InvokeRequired)
            {
                _notifyIcon.ContextMenuStrip.BeginInvoke(((MethodInvoker)(RemoveUserDeployMenu)));
                return;
            }

            // The item is found by key, not by its insert position, because other items may have
            // been added or removed since it was inserted.
            int item = _notifyIcon.ContextMenuStrip.Items.IndexOfKey(Constants.MENU_NAME_USER_DEPLOY);
            if(item != -1)
            {
                _notifyIcon.ContextMenuStrip.Items.RemoveAt(item);
            }
            _ud_menu_present = false;
        }

        //  Remove User Reboot item from context menu
        private void RemoveUserRebootMenu()
        {
            if(!_ur_menu_present)
            {
                return;
            }

            if(_notifyIcon.ContextMenuStrip.InvokeRequired)
            {
                _notifyIcon.ContextMenuStrip.BeginInvoke(((MethodInvoker)(RemoveUserRebootMenu)));
                return;
            }

            int item = _notifyIcon.ContextMenuStrip.Items.IndexOfKey(Constants.MENU_NAME_USER_REBOOT);
            if(item != -1)
            {
                _notifyIcon.ContextMenuStrip.Items.RemoveAt(item);
            }
            _ur_menu_present = false;
        }

        //  Remove Shortcuts item from context menu
        private void RemoveShortcutsMenu()
        {
            // Unlike the other Removes, marshaling comes before the flag check, so all access to
            // the shortcuts flag stays on the UI thread.
            if(_notifyIcon.ContextMenuStrip.InvokeRequired)
            {
                _notifyIcon.ContextMenuStrip.BeginInvoke(((MethodInvoker)(RemoveShortcutsMenu)));
                return;
            }

            if(!_shortcuts_menu_present)
            {
                return;
            }

            int item = _notifyIcon.ContextMenuStrip.Items.IndexOfKey(Constants.MENU_NAME_SHORTCUTS);
            if(item != -1)
            {
                _notifyIcon.ContextMenuStrip.Items.RemoveAt(item);
            }
            _shortcuts_menu_present = false;
        }

    }
}
