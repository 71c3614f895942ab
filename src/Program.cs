/*
 * Entry point that runs the tray application at most once per machine, using a named mutex in the
 * Global namespace as the single-instance guard. Before that it sets the resource language and
 * syncs the per-user startup Run entry with the saved settings. The first instance builds PribeTix
 * on the loopback address with the saved TCP port and runs it as the message loop. Later instances
 * find the mutex already present and return at once. Exceptions from creating or running the
 * context are logged rather than shown.
 */
using System;
using System.Net;
using System.Windows.Forms;

using System.Threading;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.Win32;

using AppDebugNamespace;

namespace PribeTix
{
    static class Program
    {
        public static object IpAddress
        {
            get;
            private set;
        }

        // "How to: Use the Global and Local Name Spaces in C#"
        // "How to: Use a Mutex to Allow Only One Instance of an Application"
        // "C#(.NET) 程序只允许运行一次的解决方案(使用Mutex类)"
        // https://msdn.microsoft.com/en-us/library/system.threading.mutex.aspx
        public static String UUID = "4ccedbba-56ed-11e5-885d-feff819cdc9f";

        // The 'Global' prefix objects can be shared by all processes.

        // Mutex for single program instance running
        private static Mutex s_mutex = null;

        // A security object that grants full access to all users.
        public static MutexSecurity CreateMutexSecurity()
        {
            // Instantiate a MutexSecurity object.
            MutexSecurity mSec = new MutexSecurity();

            // Create a rule that grants all users full control of a mutex instance.
            MutexAccessRule rule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);

            // Add the rule to the security object.
            mSec.AddAccessRule(rule);

            return mSec;
        }

        private static void SettingsReload()
        {
            // Reloads saved values first so that the Run entry reflects what is stored.
            global::PribeTix.Properties.Settings.Default.Reload();

            // Modify Windows Registry to control inicialization of this software...
            string executablePath = Application.ExecutablePath;
            // Opened writable because the entry is added or removed below.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run\", true);

            if (global::PribeTix.Properties.Settings.Default.RunOnSystemStartup)
            {
                rk.SetValue("PribeTix", executablePath, RegistryValueKind.String);
            }
            else
            {
                // DeleteValue throws for a missing value, hence the check.
                if (rk.GetValue("PribeTix") != null)
                {
                    rk.DeleteValue("PribeTix");
                }

            }
            rk.Close();
        }

        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>

        [STAThread]
        static void Main(String[] args)
        {
            // Check default language
            ResourcesManager.Language = "pt";

            // Settings reload ...
            SettingsReload();

            // Handle program unique running...

            bool createdNew;
            // The Global prefix makes the name visible across all sessions, not just the current
            // one.
            string sZone = string.Format("Global\\{0}", UUID);

            // createdNew is false when another process already made the mutex; that instance keeps
            // running and this one simply returns.
            s_mutex = new System.Threading.Mutex(true, sZone, out createdNew, CreateMutexSecurity());

            if (createdNew)
            // only once
            {
                AppDebug.createInstance();

                AppDebug.getInstance().Log(null, "Program.Main()");

                try
                {
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

                    var app = new PribeTix(global::PribeTix.Properties.Resources.icon_main
                                          , IPAddress.Loopback
                                          , global::PribeTix.Properties.Settings.Default.tcpPort
                                          );
                    // Blocks until the context calls Application.Exit.
                    System.Windows.Forms.Application.Run(app);
                }
                catch (Exception e)
                {
                    // This also catches the exception PribeTix throws when its server cannot
                    // start.
                    AppDebug.getInstance().Log(null, e.Message);
                }

                AppDebug.getInstance().Log(null, "Exit");
            }
        }
    }
}
