namespace PribeTix
{
    partial class fmSettings
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose (bool disposing)
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose ();
            }
            base.Dispose ( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent ()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(fmSettings));
            this.m_labelServerTcpPort = new System.Windows.Forms.Label();
            this.m_cbRunOnSystemStartup = new System.Windows.Forms.CheckBox();
            this.m_numServerTcpPort = new System.Windows.Forms.NumericUpDown();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.m_cbAutomaticDownload = new System.Windows.Forms.CheckBox();
            this.m_labelDownloadInterface = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.m_numServerTcpPort)).BeginInit();
            this.SuspendLayout();
            // 
            // m_labelServerTcpPort
            // 
            resources.ApplyResources(this.m_labelServerTcpPort, "m_labelServerTcpPort");
            this.m_labelServerTcpPort.Name = "m_labelServerTcpPort";
            // 
            // m_cbRunOnSystemStartup
            // 
            resources.ApplyResources(this.m_cbRunOnSystemStartup, "m_cbRunOnSystemStartup");
            this.m_cbRunOnSystemStartup.Checked = true;
            this.m_cbRunOnSystemStartup.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_cbRunOnSystemStartup.Name = "m_cbRunOnSystemStartup";
            this.m_cbRunOnSystemStartup.UseVisualStyleBackColor = true;
            // 
            // m_numServerTcpPort
            // 
            resources.ApplyResources(this.m_numServerTcpPort, "m_numServerTcpPort");
            this.m_numServerTcpPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.m_numServerTcpPort.Name = "m_numServerTcpPort";
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.button1, "button1");
            this.button1.Name = "button1";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // button2
            // 
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.button2, "button2");
            this.button2.Name = "button2";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // m_cbAutomaticDownload
            // 
            resources.ApplyResources(this.m_cbAutomaticDownload, "m_cbAutomaticDownload");
            this.m_cbAutomaticDownload.Checked = true;
            this.m_cbAutomaticDownload.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_cbAutomaticDownload.Name = "m_cbAutomaticDownload";
            this.m_cbAutomaticDownload.UseVisualStyleBackColor = true;
            // 
            // m_labelDownloadInterface
            // 
            resources.ApplyResources(this.m_labelDownloadInterface, "m_labelDownloadInterface");
            this.m_labelDownloadInterface.ForeColor = System.Drawing.Color.Red;
            this.m_labelDownloadInterface.Name = "m_labelDownloadInterface";
            // 
            // fmSettings
            // 
            this.AcceptButton = this.button1;
            this.CancelButton = this.button2;
            resources.ApplyResources(this, "$this");
            this.ControlBox = false;
            this.Controls.Add(this.m_labelDownloadInterface);
            this.Controls.Add(this.m_cbAutomaticDownload);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.m_numServerTcpPort);
            this.Controls.Add(this.m_cbRunOnSystemStartup);
            this.Controls.Add(this.m_labelServerTcpPort);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "fmSettings";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.m_numServerTcpPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label m_labelServerTcpPort;
        private System.Windows.Forms.CheckBox m_cbRunOnSystemStartup;
        private System.Windows.Forms.NumericUpDown m_numServerTcpPort;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.CheckBox m_cbAutomaticDownload;
        private System.Windows.Forms.Label m_labelDownloadInterface;
    }
}
