using System.Windows.Forms;

namespace KMenu
{
    /// <summary>
    /// The application context that Program.Main runs: it owns the tray icon for the program's life.
    /// </summary>
    class KMApplicationContext : ApplicationContext
    {
        private ProcessIcon _processIcon;

        public KMApplicationContext()
        {
            this._processIcon = new ProcessIcon();
            this._processIcon.Execute();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._processIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
