/*
 * Entry point: applies an optional locale argument as the thread culture, then runs
 * KMApplicationContext unless another process already holds the named mutex.
 */
using System;
using System.Threading;
using System.Windows.Forms;


namespace KMenu
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string locale = string.Empty;

            // Only arguments with exactly one '=' count, and the first case-sensitive -locale
            // match wins. For example, -locale=fr-FR sets fr-FR, while a=b=c is ignored.
            if (args.Length > 0)
            {
                foreach (var arg in args)
                {
                    var keyvalue = arg.Split('=');
                    if (keyvalue.Length == 2)
                    {
                        if (string.IsNullOrEmpty(locale) && string.Compare(keyvalue[0], "-locale") == 0)
                        {
                            locale = keyvalue[1];
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(locale))
            {
                SetCulture(locale);
            }

            bool isNew;

            // isNew is false when another instance holds the name, so this one exits quietly. The
            // using keeps the mutex held until Application.Run returns.
            using (new Mutex(true, "eCS", out isNew))
            {
                if (isNew)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new KMApplicationContext());
                }
            }
        }

        /// <summary>
        /// Sets both cultures, so formatting and localized resources follow the requested name.
        /// </summary>
        static void SetCulture(string value)
        {
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(value);
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(value);
        }
    }
}
