/*
 * Tray context menu offering settings, about and exit, with item captions looked up through
 * ResourcesManager so they follow the chosen language. Settings are edited in a dialog, saved to
 * the application settings and applied by restarting the process. Exit is not handled here but
 * raised as OnExit for the owner to act on. The menu also creates a tray icon of its own that uses
 * it as its context menu.
 */
using System;
using System.Windows.Forms;

using PribeTix;

namespace PribeTix
{
    class MenuSystray : System.Windows.Forms.ContextMenu
    {
        /// <summary>
        /// Raised by the Exit item; when nobody has subscribed, the click does nothing.
        /// </summary>
        public event EventHandler OnExit;

        private NotifyIcon m_notification;

		public MenuSystray()
		{
            String strSettings = ResourcesManager.GetString("strSettings");
            String strAbout = ResourcesManager.GetString("strAbout");
            String strExit = ResourcesManager.GetString("strExit");

            MenuItems.Add(new System.Windows.Forms.MenuItem(strSettings, new System.EventHandler(OnSettingsClicked)));
            MenuItems.Add(new System.Windows.Forms.MenuItem(strAbout, new System.EventHandler(OnAboutClicked)));
            MenuItems.Add(new System.Windows.Forms.MenuItem(strExit, new System.EventHandler(OnExitClicked)));

            m_notification = new NotifyIcon()
            {
                Visible = true,
                ContextMenu = this,
                Icon = System.Drawing.SystemIcons.Information,
                BalloonTipText = "My long description...",
            };
            // Hides this icon once the application exits, as PribeTix does for its own tray icon.
            Application.ApplicationExit += delegate { m_notification.Visible = false; };
        }

        public void OnSettingsClicked(object sender, EventArgs e)
        {
            Properties.Settings sets = Properties.Settings.Default;

            // The dialog is seeded with the current saved values; closing it with anything other
            // than OK leaves settings untouched.
            var settingsBox = new fmSettings(sets.RunOnSystemStartup, sets.tcpPort, sets.AutomaticDownload);
            if (settingsBox.ShowDialog() == DialogResult.OK)
            {
                Properties.Settings.Default.RunOnSystemStartup = settingsBox.RunOnSystemStartup;
                Properties.Settings.Default.tcpPort = settingsBox.ServerTcpPort;
                Properties.Settings.Default.AutomaticDownload = settingsBox.AutomaticDownload;
                Properties.Settings.Default.Save();
                // Restarting makes the new port and startup choice take effect, because Program
                // reads them only when the process starts.
                Application.Restart();
            }
        }

        protected void OnAboutClicked(object sender, EventArgs e)
        {
            var aboutBox = new fmAboutBox();
            aboutBox.ShowDialog();
        }

        protected void OnExitClicked(object sender, EventArgs e)
        {
            if (OnExit != null)
            {
                OnExit(this, EventArgs.Empty);
            }
        }
    }
}
