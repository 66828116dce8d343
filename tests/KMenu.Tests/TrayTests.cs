/*
 * Checks the tray icon, the Status item and the agent menu items as marker files come and go, and
 * checks the About box's contents. Images are compared by the single pixel at (8, 8) of the Status
 * image and of the tray icon. That tells the resource images apart only while they differ at that
 * point.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KMenu.Properties;
using Xunit;

namespace KMenu.Tests
{
    public class TrayTests
    {
        static Color Pixel(Image image)
        {
            // Every compared image must be at least 9 pixels wide and high.
            return ((Bitmap)image).GetPixel(8, 8);
        }

        static bool Shows(NotifyIcon tray, Bitmap status, Icon icon)
        {
            return Pixel(tray.ContextMenuStrip.Items["Status"].Image) == Pixel(status)
                && Pixel(tray.Icon.ToBitmap()) == Pixel(icon.ToBitmap());
        }

        [Fact]
        public void StatusFollowsTheAgentMarkers()
        {
            using (Folders f = new Folders())
            using (ProcessIcon icon = f.StartTray(false))
            {
                NotifyIcon tray = Folders.Tray(icon);
                Assert.Equal(Resources.txt_description, tray.Text);
                // With no markers, the tray starts disconnected and its tooltip is the
                // description.
                Assert.True(Shows(tray, Resources.img_disconnect, Resources.TORRATRO_Disconnected));

                f.Touch(f.Data, Constants.MF_CONNECTED);
                f.Touch(f.Data, Constants.MF_TUNNEL_VERIFY);
                // Both markers together give the connected state.
                Assert.True(Folders.WaitFor(() => Shows(tray, Resources.img_connect, Resources.TORRATRO_Connected)));

                f.Touch(f.UserData, Constants.MF_SNOOZED);
                // A snooze marker in the user data folder overrides connected.
                Assert.True(Folders.WaitFor(() => Shows(tray, Resources.img_snooze, Resources.TORRATRO_Snoozed)));

                File.Delete(Path.Combine(f.Data, Constants.MF_CONNECTED));
                // Removing the connection marker goes back to disconnected, even with the snooze
                // marker still present.
                Assert.True(Folders.WaitFor(() => Shows(tray, Resources.img_disconnect, Resources.TORRATRO_Disconnected)));
            }
        }

        [Fact]
        public void UserDeployItemComesAboveAboutAndGoesWhenSnoozed()
        {
            using (Folders f = new Folders())
            using (ProcessIcon icon = f.StartTray(true))
            {
                ToolStripItemCollection items = Folders.Tray(icon).ContextMenuStrip.Items;
                Assert.False(items.ContainsKey("User Deploy"));

                f.Touch(f.UserData, Constants.MF_USER_DEPLOY);
                // User Deploy sits directly above About. The tray icon switches to the alert icon
                // while the Status image stays connected.
                Assert.True(Folders.WaitFor(() => items.IndexOfKey("User Deploy") == items.IndexOfKey("About") - 1));
                Assert.True(Shows(Folders.Tray(icon), Resources.img_connect, Resources.TORRATRO_Alert));

                f.Touch(f.UserData, Constants.MF_SNOOZED);
                // Snoozing hides a pending deploy.
                Assert.True(Folders.WaitFor(() => !items.ContainsKey("User Deploy")));
            }
        }

        [Fact]
        public void UserRebootItemGivesWayToAPendingDeploy()
        {
            using (Folders f = new Folders())
            using (ProcessIcon icon = f.StartTray(true))
            {
                ToolStripItemCollection items = Folders.Tray(icon).ContextMenuStrip.Items;

                f.Touch(f.UserData, Constants.MF_USER_REBOOT);
                // User Reboot takes the same place, directly above About.
                Assert.True(Folders.WaitFor(() => items.IndexOfKey("User Reboot") == items.IndexOfKey("About") - 1));

                f.Touch(f.UserData, Constants.MF_USER_DEPLOY);
                // A deploy marker replaces the reboot item with the deploy item.
                Assert.True(Folders.WaitFor(() => items.ContainsKey("User Deploy") && !items.ContainsKey("User Reboot")));
            }
        }

        [Fact]
        public void AboutBoxShowsProductVersionAndDescription()
        {
            using (AboutBox box = new AboutBox())
            {
                box.Show();
                string[] texts = box.Controls.Cast<Control>().Select(c => c.Text).ToArray();
                Assert.Equal("About KMenu", box.Text);
                // The expected control texts, in order, are the version, the description and OK.
                Assert.Equal(new[] { string.Format(Resources.txt_version, typeof(AboutBox).Assembly.GetName().Version), Resources.txt_description, "OK" }, texts);
                Assert.NotNull(box.BackgroundImage);
            }
        }
    }
}
