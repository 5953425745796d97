/*
 * Writes lines of text into a TextBox and can save its contents. The constructor begins every log
 * with the product name, assembly version and current date and time. The WriteLine overloads
 * append CRLF-terminated lines, and SaveAs writes the whole text as UTF-8 to a file chosen in a
 * save dialog.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Reflection;

namespace MELTETIX.FirmwareUpdater
{
	class Log
	{
		TextBox m_Control;
	
		public Log(TextBox ctrl)
		{
			this.m_Control = ctrl;
			this.WriteLine(string.Format("Product: {0}", this.AssemblyProduct));
			this.WriteLine(string.Format("Version: {0}", Assembly.GetExecutingAssembly().GetName().Version.ToString()));
			this.WriteLine(string.Format("{0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString()));
		}
	
		public void Clear()
		{
			this.m_Control.Clear();
		}
	
		public void SaveAs()
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter = "log files(*.txt)|*.txt";
			// Cancelling the dialog writes nothing.
			if(DialogResult.OK != dlg.ShowDialog())
			{
				return;
			}
	
			StreamWriter writer = null;
			try
			{
				writer = new StreamWriter(dlg.FileName, false, Encoding.UTF8);
				writer.Write(m_Control.Text);
			}
			finally
			{
				if (writer != null)
				{
					writer.Close();
				}
			}
		}
	
		public void WriteLine()
		{
			m_Control.AppendText("\r\n");
		}
		public void WriteLine(String val)
		{
			m_Control.AppendText(String.Format("{0}\r\n", val));
		}
		public void WriteLine(String format, params Object[] val)
		{
			// CRLF is appended to the format before formatting, so WriteLine(">> {0}", "x")
			// appends ">> x\r\n".
			m_Control.AppendText(String.Format(format + "\r\n", val));
		}

		public string AssemblyProduct
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
				// An assembly without an AssemblyProduct attribute gives an empty string.
				if (attributes.Length == 0) { return ""; }
				return ((AssemblyProductAttribute)attributes[0]).Product;
			}
		}
	}
}
