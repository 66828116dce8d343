/*
 * Builds the About dialog entirely in code. The title is the txt_about resource formatted with the
 * assembly name. Two labels with transparent backgrounds show the assembly version and the
 * description over the stretched background image. Because the OK button carries DialogResult.OK
 * and is the AcceptButton, pressing Enter or clicking OK closes a modal ShowDialog with OK.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace KMenu
{
    /// <summary>
    /// The About box: product name in the title, version and description on the background image.
    /// </summary>
    class AboutBox : Form
    {
        public AboutBox()
        {
            AssemblyName assembly = typeof(AboutBox).Assembly.GetName();

            // The tray test expects "About KMenu" here, so txt_about takes the assembly name as
            // its {0}.
            this.Text = string.Format(KMenu.Properties.Resources.txt_about, assembly.Name);
            this.BackgroundImage = KMenu.Properties.Resources.about_bkgnd;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(400, 120);

            Label version = new Label();
            version.Text = string.Format(KMenu.Properties.Resources.txt_version, assembly.Version);
            version.BackColor = Color.Transparent;
            version.SetBounds(12, 12, 376, 20);

            Label description = new Label();
            description.Text = KMenu.Properties.Resources.txt_description;
            description.BackColor = Color.Transparent;
            description.SetBounds(12, 40, 376, 20);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(313, 85, 75, 23);

            this.AcceptButton = ok;
            // AddRange keeps this order, so Controls lists version, description, then OK, which
            // the About box test checks.
            this.Controls.AddRange(new Control[] { version, description, ok });
        }
    }
}
