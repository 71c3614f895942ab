/*
 * Builds a settings dialog whose public properties read and write its controls directly, so
 * callers set values before showing it and read them back afterwards. The constructor asks the
 * shared download interface manager for the connected hardware and shows its description, or a
 * not-found message, in a coloured label. Two handlers hide the form and toggle its visibility
 * through a shared flag.
 */
using Priteren.Common;
using System;
using System.Windows.Forms;

namespace PribeTix
{
    public partial class fmSettings : Form
    {
        /// <summary>
        /// Records whether the form was last hidden or shown by the handlers below, so the click
        /// handler knows which way to toggle.
        /// </summary>
        bool hidden = false;

        #region Properties
        public bool AutomaticDownload
        {
            get { return m_cbAutomaticDownload.Checked; }
            set { m_cbAutomaticDownload.Checked = value; }
        }

        public bool RunOnSystemStartup
        {
            get { return m_cbRunOnSystemStartup.Checked; }
            set { m_cbRunOnSystemStartup.Checked = value; }
        }

        /// <summary>
        /// The control's range is 0 to 65535, so NumericUpDown throws ArgumentOutOfRangeException
        /// when a port outside it is assigned.
        /// </summary>
        public decimal ServerTcpPort
        {
            get { return m_numServerTcpPort.Value; }
            set { m_numServerTcpPort.Value = value; }
        }

        public string DownloadInterface
        {
            get { return m_labelDownloadInterface.Text; }
            set { m_labelDownloadInterface.Text = value; }
        }

        /// <summary>
        /// Write-only; the label turns red only when the value equals the localized not-found
        /// string, and blue for any other value.
        /// </summary>
        public string DownloadDescription
        { set 
            {
                if ( ResourcesManager.GetString( "strDownloadInterfaceNotFound" ).Equals( value ) )
                { m_labelDownloadInterface.ForeColor = System.Drawing.Color.Red; }
                else
                { m_labelDownloadInterface.ForeColor = System.Drawing.Color.Blue; } 
                m_labelDownloadInterface.Text = value;
            }
        }
        #endregion

        #region Constructors
        public fmSettings ()
        {
            InitializeComponent ();
            var downloadInterfaceDescription = string.Empty;
            var downloadInterface = new Structs._InterfaceId ();
            // If the manager or its interface is missing, no query is made and the description
            // stays empty.
            if ( DwlInterfaceManager.Instance != null && DwlInterfaceManager.Instance.DwlInterface != null )
            {
                // Fills downloadInterface by reference; 1000 is passed as the wait limit, and a
                // false result selects the not-found message.
                if ( DwlInterfaceManager.Instance.DwlInterface.GetInterfaceId ( ref downloadInterface, 1000 ) )
                { downloadInterfaceDescription = ResourcesManager.GetDownloadInterfaceDescription ( ( UInt16 )downloadInterface.HardwareId ); }
                else
                { downloadInterfaceDescription = ResourcesManager.GetString ( "strDownloadInterfaceNotFound" ); }
            }
            DownloadDescription = downloadInterfaceDescription;
            Text = ResourcesManager.GetString ( "strSettings" );
            m_cbRunOnSystemStartup.Text = ResourcesManager.GetString ( "strRunOnSystemStartup" );
            m_cbAutomaticDownload.Text = ResourcesManager.GetString ( "strAutomaticDownload" );
            m_labelServerTcpPort.Text = ResourcesManager.GetString ( "strServerTcpPort" );
            button1.Text = ResourcesManager.GetString ( "strOk" );
            button2.Text = ResourcesManager.GetString ( "strCancel" );
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so controls exist before the values are
        /// assigned to them.
        /// </summary>
        public fmSettings (bool onSystemStartup, decimal serverTcpPort, bool automaticDownload) :
            this()
        {
            RunOnSystemStartup = onSystemStartup;
            ServerTcpPort = serverTcpPort;
            AutomaticDownload = automaticDownload;
        }
        #endregion

        private void Form1_Load (object sender, EventArgs e)
        {
            ShowInTaskbar = false;
            Hide  ();
            hidden = true;
        }

        /// <summary>
        /// Each click flips visibility: a hidden form is shown, a visible one hidden.
        /// </summary>
        private void notifyIcon1_Click (object sender, EventArgs e)
        {
            if ( hidden )
            {
                Show ();
                hidden = false;
            }
            else
            {
                Hide ();
                hidden = true;
            }
        }
    }
}
