// Stand-in for the maker's FrameWorkForm library: the About form that fmAboutBox fills in.
using System.Drawing;
using System.Windows.Forms;

namespace FrameWorkForm
{
	public class FormCustomAbout : Form
	{
		protected Label labelCaption = new Label() { Location = new Point(88, 12), AutoSize = true };
		protected Label labelEnterprise = new Label() { Location = new Point(88, 36), AutoSize = true };
		protected Label labelCopyright = new Label() { Location = new Point(88, 60), AutoSize = true };
		protected PictureBox pictureBoxApplicationLogo = new PictureBox() { Location = new Point(12, 12), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom };
		protected RichTextBox richTextBoxApplicationInfo = new RichTextBox() { Location = new Point(12, 88), Size = new Size(320, 60), ReadOnly = true };

		public FormCustomAbout()
		{
			Button buttonOk = new Button() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(257, 160) };
			Controls.AddRange(new Control[] { labelCaption, labelEnterprise, labelCopyright, pictureBoxApplicationLogo, richTextBoxApplicationInfo, buttonOk });
			AcceptButton = buttonOk;
			ClientSize = new Size(344, 196);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
		}
	}
}
