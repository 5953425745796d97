using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using View = MELTETIX.FirmwareUpdater.View;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// A working folder with a configuration (the shipped one, edited by the test) and the stand-in's instrument list,
/// and the program's window running in it as Program.Main runs it.
public sealed class Bench : IDisposable
{
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "fg400-" + Guid.NewGuid().ToString("N"));
	readonly string m_Home = Environment.CurrentDirectory;
	View m_View;
	Thread m_Ui;

	public Bench(string[] devices, System.Action<XmlDocument> edit = null)
	{
		Directory.CreateDirectory(Dir);
		XmlDocument doc = new XmlDocument();
		doc.Load(Path.Combine(m_Home, "FG400.FirmwareUpdate.Configuration.xml"));
		if (edit != null) { edit(doc); }
		doc.Save(Path.Combine(Dir, "FG400.FirmwareUpdate.Configuration.xml"));
		File.WriteAllLines(Path.Combine(Dir, "devices.txt"), devices);
		Environment.SetEnvironmentVariable("NFUSBTMC_STUB_DEVICES", Path.Combine(Dir, "devices.txt"));
		Environment.CurrentDirectory = Dir;
	}

	public static System.Action<XmlDocument> Version(string model, string image = null, string from = null)
	{
		return doc =>
		{
			XmlElement version = (XmlElement)doc.SelectSingleNode(string.Format("//Instrument[@Name='{0}']/Version", model));
			if (from != null) { version.SetAttribute("From", from); }
			if (image != null) { version.AppendChild(doc.CreateElement("Image")).InnerText = image; }
		};
	}

	public void Start()
	{
		ManualResetEvent shown = new ManualResetEvent(false);
		m_Ui = new Thread(() =>
		{
			m_View = new View();
			m_View.Shown += (s, e) => shown.Set();
			Application.Run(m_View);
		});
		m_Ui.SetApartmentState(ApartmentState.STA);
		m_Ui.Start();
		Assert.True(shown.WaitOne(30000), "the window did not open");
	}

	T Ui<T>(Func<T> f) { return (T)m_View.Invoke(f); }
	Control Find(string name) { return m_View.Controls.Find(name, true)[0]; }

	/// The instrument tree as "Series/Model - Serial"
	public string[] Tree()
	{
		return Ui(() => ((TreeView)Find("c_ResourceTree")).Nodes.Cast<TreeNode>()
			.SelectMany(s => s.Nodes.Cast<TreeNode>().Select(n => s.Text + "/" + n.Text)).ToArray());
	}

	public string Log { get { return Ui(() => Find("c_Log").Text); } }

	/// Selects the instrument and presses Update; returns the text of each message box the update shows, closing it as a person would.
	public List<string> Update(string node)
	{
		Ui(() =>
		{
			TreeView tree = (TreeView)Find("c_ResourceTree");
			tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(s => s.Nodes.Cast<TreeNode>()).First(n => n.Text == node);
			((Button)Find("c_Update")).PerformClick();
			return 0;
		});
		List<string> shown = new List<string>();
		DateTime until = DateTime.Now.AddSeconds(60);
		while (DateTime.Now < until)
		{
			Thread.Sleep(200);
			Form box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != m_View && f.Visible));
			if (box != null)
			{
				FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
				shown.Add((string)text.GetValue(box));
				box.Invoke((MethodInvoker)(() => box.Close()));
				continue;
			}
			if (shown.Count > 0 && Ui(() => Find("c_Update").Enabled)) { break; }
		}
		return shown;
	}

	public void Dispose()
	{
		if (m_View != null)
		{
			Ui(() => { m_View.Close(); return 0; });
			m_Ui.Join(10000);
		}
		Environment.CurrentDirectory = m_Home;
		Directory.Delete(Dir, true);
	}
}
