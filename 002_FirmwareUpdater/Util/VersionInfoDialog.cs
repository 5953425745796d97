using System.Reflection;
using System.Windows.Forms;

namespace MELTETIX.Util
{
	/// Help > About : the assembly's product, version and copyright
	public class VersionInfoDialog : Form
	{
		public VersionInfoDialog(Assembly asm)
		{
			// Either attribute may be absent. A null result gives an empty line instead of an
			// exception.
			AssemblyProductAttribute product = (AssemblyProductAttribute)System.Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
			AssemblyCopyrightAttribute copyright = (AssemblyCopyrightAttribute)System.Attribute.GetCustomAttribute(asm, typeof(AssemblyCopyrightAttribute));

			Label info = new Label();
			info.Dock = DockStyle.Fill;
			info.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			info.Text = string.Format("{0}\r\nVersion {1}\r\n{2}",
				product == null ? "" : product.Product, asm.GetName().Version, copyright == null ? "" : copyright.Copyright);

			Button ok = new Button();
			ok.Text = "OK";
			ok.Dock = DockStyle.Bottom;
			ok.DialogResult = DialogResult.OK;

			Text = "About";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new System.Drawing.Size(300, 120);
			// WinForms docks the last-added control first. The button therefore takes the bottom
			// strip, and the label fills what remains.
			Controls.Add(info);
			Controls.Add(ok);
			AcceptButton = ok;
		}
	}
}
