using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

namespace PribeTix
{
	/// <summary>
	/// Customized About box form of the application
	/// </summary>
	public class fmAboutBox : FrameWorkForm.FormCustomAbout
	{
		public fmAboutBox()
		{
			// Each lookup casts and dereferences the attribute, so the constructor needs all four
			// attributes on the assembly.
			string enterprise = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute), false)).Company;
            string copyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false)).Copyright;
            string caption = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)).Title;
            string productVersion = ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyFileVersionAttribute), false)).Version;
            productVersion = string.Format("{0}: {1}", global::PribeTix.Properties.Resources.strVersion, productVersion);
            this.labelEnterprise.Text = enterprise;
            this.labelCopyright.Text = copyright;
            this.pictureBoxApplicationLogo.Image = global::PribeTix.Properties.Resources.icon_main.ToBitmap();
            this.richTextBoxApplicationInfo.Text = productVersion;
            this.labelCaption.Text = caption;
            this.Text = ResourcesManager.GetString("strAbout");
		}

        /// <summary>
        /// Applies the form's own resources, stored under "$this", between BeginInit/EndInit and
        /// layout suspension.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmAboutBox));
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxApplicationLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // fmAboutBox
            // 
            resources.ApplyResources(this, "$this");
            this.Name = "fmAboutBox";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxApplicationLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
	}
}
