using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using MELTETIX.FirmwareUpdater;
using View = MELTETIX.FirmwareUpdater.View;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// A working folder with a configuration (the shipped one, edited by the test) and the stand-in's instrument list,
/// in which the program's window runs as Program.Main runs it, or an update runs as the window starts it.
public sealed class Bench : IDisposable
{
	/// <summary>
	/// A fresh folder per bench, so files from one test never reach another.
	/// </summary>
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "fg400-" + Guid.NewGuid().ToString("N"));
	/// <summary>
	/// Taken before the constructor changes the current directory: the shipped configuration is
	/// read from here and Dispose returns here.
	/// </summary>
	readonly string m_Home = Environment.CurrentDirectory;
	View m_View;
	Thread m_Ui;
	/// The text of each message box shown while the window opened
	public readonly List<string> Boxes = new List<string>();

	public Bench(string[] devices, System.Action<XmlDocument> edit = null)
	{
		Directory.CreateDirectory(Dir);
		XmlDocument doc = new XmlDocument();
		// Read from the starting directory; this must come before the switch to Dir below.
		doc.Load(Path.Combine(m_Home, "FG400.FirmwareUpdate.Configuration.xml"));
		if (edit != null) { edit(doc); }
		doc.Save(Path.Combine(Dir, "FG400.FirmwareUpdate.Configuration.xml"));
		File.WriteAllLines(Path.Combine(Dir, "devices.txt"), devices);
		// Current directory and environment variable are process-wide, which is why test
		// parallelization is disabled for the assembly.
		Environment.SetEnvironmentVariable("NFUSBTMC_STUB_DEVICES", Path.Combine(Dir, "devices.txt"));
		Environment.CurrentDirectory = Dir;
	}

	public static System.Action<XmlDocument> Version(string model, string image, string from = null)
	{
		return doc =>
		{
			// The model must have a Version element, or the next lines throw
			// NullReferenceException.
			XmlElement version = (XmlElement)doc.SelectSingleNode(string.Format("//Instrument[@Name='{0}']/Version", model));
			if (from != null) { version.SetAttribute("From", from); }
			version.AppendChild(doc.CreateElement("Image")).InnerText = image;
		};
	}

	public void Start()
	{
		ManualResetEvent shown = new ManualResetEvent(false);
		// The window runs on its own STA thread, as Windows Forms requires, leaving this thread
		// free to close boxes.
		m_Ui = new Thread(() =>
		{
			m_View = new View();
			m_View.Shown += (s, e) => shown.Set();
			Application.Run(m_View);
		});
		m_Ui.SetApartmentState(ApartmentState.STA);
		m_Ui.Start();
		DateTime until = DateTime.Now.AddSeconds(30);
		// A box shown while the window loads holds back Shown, so boxes are closed every 100 ms
		// until it fires or 30 s pass.
		while (!shown.WaitOne(100) && DateTime.Now < until)
		{
			string text = CloseBox();
			if (text != null) { Boxes.Add(text); }
		}
		// Checks the final state, since the loop also ends on the deadline.
		Assert.True(shown.WaitOne(0), "the window did not open");
	}

	/// Closes the message box on screen, if one is, as a person would, and returns its text
	static string CloseBox()
	{
		// Any visible form other than the window is taken to be the box.
		Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !(f is View));
		if (box == null) { return null; }
		// Reads the box's own non-public field; a box type without it makes this throw.
		FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
		string result = (string)text.GetValue(box);
		// Close must run on the box's own thread.
		box.Invoke((MethodInvoker)(() => box.Close()));
		// Waits until it hides so the next poll does not find it again.
		while (box.Visible) { Thread.Sleep(10); }
		return result;
	}

	/// <summary>
	/// Valid only after Start has created the window; Invoke runs f on its thread.
	/// </summary>
	T Ui<T>(Func<T> f) { return (T)m_View.Invoke(f); }
	/// <summary>
	/// Searches nested controls; a missing name throws IndexOutOfRangeException.
	/// </summary>
	Control Find(string name) { return m_View.Controls.Find(name, true)[0]; }

	/// The instrument tree as "Series/Model - Serial"
	public string[] Tree()
	{
		// Only two levels are read: series, then instruments, e.g. "ZM/ZM2371 - A1".
		return Ui(() => ((TreeView)Find("c_ResourceTree")).Nodes.Cast<TreeNode>()
			.SelectMany(s => s.Nodes.Cast<TreeNode>().Select(n => s.Text + "/" + n.Text)).ToArray());
	}

	public string Log { get { return Ui(() => Find("c_Log").Text); } }

	public string Clock { get { return Ui(() => ((StatusStrip)Find("MStatusBar")).Items[0].Text); } }

	/// Updates the instrument as View does: found by the configuration, started by the Controller.
	/// Returns what the listener logged and each message box the update shows, closed as a person would.
	public List<string> Update(string model)
	{
		Configuration cfg = new Configuration();
		cfg.Load();
		// Single throws unless exactly one found instrument has this model.
		Instrument obj = cfg.FindResource().Single(i => i.ProductName == model);
		Listener log = new Listener();
		Controller ctrl = new Controller();
		ctrl.Setup(log);
		ctrl.Start(obj);
		DateTime until = DateTime.Now.AddSeconds(60);
		while (!log.Completed.WaitOne(100) && DateTime.Now < until)
		{
			string text = CloseBox();
			if (text != null)
			{
				// Locked because the listener adds lines from the controller's thread.
				lock (log.Lines) { log.Lines.Add("box: " + text); }
			}
		}
		Thread.Sleep(200); // the last progress events may still be on their way
		return log.Lines;
	}

	class Listener : IControllerListener
	{
		public readonly List<string> Lines = new List<string>();
		public readonly ManualResetEvent Completed = new ManualResetEvent(false);
		public void ControllerProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
		{
			MELTETIX.FirmwareUpdater.Action.EventArgs arg = e.UserState as MELTETIX.FirmwareUpdater.Action.EventArgs;
			// Only Exit events are kept, prefixed "<< ".
			if (arg != null && arg.Code == MELTETIX.FirmwareUpdater.Action.Event.Exit) { lock (Lines) { Lines.Add("<< " + arg); } }
		}
		public void ControllerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) { Completed.Set(); }
	}

	public void Dispose()
	{
		if (m_View != null)
		{
			Ui(() => { m_View.Close(); return 0; });
			m_Ui.Join(10000);
		}
		Environment.CurrentDirectory = m_Home;
		// Done after restoring the current directory, since Windows will not delete the directory
		// a process is in.
		Directory.Delete(Dir, true);
	}
}
