/*
 * Runs a firmware update on a BackgroundWorker. Start lets the instrument prepare on the calling
 * thread, then the worker opens it and drives each of its actions through Entry, Run and Exit in
 * turn. Setup must be called before Start so that progress and completion reach the listener; the
 * instrument is closed in finally, however the run ends.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace MELTETIX.FirmwareUpdater
{
	public class Controller
	{
		BackgroundWorker m_Worker = new BackgroundWorker();

		public Controller()
		{
			m_Worker.DoWork += new DoWorkEventHandler(Run);
		}

		public void Setup(IControllerListener listener)
		{
			m_Worker.ProgressChanged += new ProgressChangedEventHandler(listener.ControllerProgressChanged);
			m_Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(listener.ControllerCompleted);
			m_Worker.WorkerReportsProgress = true;
		}

		public bool IsBusy
		{
			get { return m_Worker.IsBusy; }
		}

		public void Start(Instrument obj)
		{
			if (obj.Start())
			{
				// A false Start, such as a cancelled file dialog, means no worker run and no Open
				// or Close.
				m_Worker.RunWorkerAsync(obj);
			}
		}

		private void Run(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			Instrument obj = e.Argument as Instrument;
			try
			{
				obj.Open();
				foreach (Action act in obj)
				{
					act.Entry(worker);
					act.Run();
					act.Exit();
				}
			}
			catch (Action.AbortException exp)
			{
				MessageBox.Show(exp.Message);
				// The abort exception is sent as progress state at 0 percent after the message box
				// is closed.
				worker.ReportProgress(0, exp);
			}
			catch (Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
			finally
			{
				obj.Close();
			}
		}
		
	}
}
