/*
 * Main window with a tree of detected instruments grouped by series, an Update button, a progress
 * bar and a log. On load it registers itself as the controller's listener, starts a 500 ms timer,
 * reads the configuration and fills the tree. Selecting an instrument node and pressing Update
 * hands its Instrument to the Controller. While the worker runs, the timer keeps the button, menu
 * and close box disabled, and the worker's progress events are written to the log and the progress
 * bar.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;

using MELTETIX;
using MELTETIX.Util;
using MELTETIX.Drivers;
using MELTETIX.FirmwareUpdater.Properties;

namespace MELTETIX.FirmwareUpdater
{
	public class View : Form, IControllerListener
	{
		Configuration m_Configuration = new Configuration();
		Controller m_Controller = new Controller();
		Log m_Log;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip MMain;
		private System.Windows.Forms.ToolStripMenuItem MMainFile;
		private System.Windows.Forms.ToolStripMenuItem MMainFileExit;
		private System.Windows.Forms.ToolStripMenuItem MMainHelp;
		private System.Windows.Forms.ToolStripMenuItem MMainHelpAbout;
		private System.Windows.Forms.StatusStrip MStatusBar;
		private System.Windows.Forms.ToolStripMenuItem MMainView;
		private System.Windows.Forms.ToolStripMenuItem MMainViewRefresh;
		private System.Windows.Forms.Button c_Update;
		private System.Windows.Forms.TreeView c_ResourceTree;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
		private System.Windows.Forms.ToolStripStatusLabel MStatusBarDateTime;
		private System.Windows.Forms.Timer TMonitor;
		private System.Windows.Forms.ProgressBar c_ProgressBar;
		private System.Windows.Forms.TextBox c_Log;
		private System.Windows.Forms.ToolStripMenuItem MMainOption;
		private System.Windows.Forms.ToolStripMenuItem MMainOptionLog;
		private System.Windows.Forms.ToolStripMenuItem MMainOptionLogClear;
		private System.Windows.Forms.ToolStripMenuItem MMainOptionLogSaveAs;

		public View()
		{
			InitializeComponent();

			this.m_Log = new Log(this.c_Log);
			this.Icon = MELTETIX.FirmwareUpdater.Properties.Resources.Icon_FirmUpdater;
		}

		private void View_Load(object sender, System.EventArgs e)
		{
			try
			{
				m_Controller.Setup(this);
				TMonitor.Enabled = true;
				// This must come before RefreshResourceTree and Title, which query the loaded XML;
				// if loading throws, the rest is skipped and the tree stays empty.
				m_Configuration.Load();
				RefreshResourceTree();
				// With no Title node, the designer caption is kept.
				this.Text = m_Configuration.Title == null ? this.Text : m_Configuration.Title;
			}
			catch (System.Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
		}

		private void TimerHandler(object sender, System.EventArgs e)
		{
			try
			{
				// Busy state is polled every 500 ms; clearing ControlBox stops the window from
				// being closed mid-update.
				c_Update.Enabled = !m_Controller.IsBusy;
				MMain.Enabled = !m_Controller.IsBusy;
				ControlBox = !m_Controller.IsBusy;
				MStatusBarDateTime.Text = string.Format("{0} {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
			}
			catch (System.Exception)
			{
			}
		}
		private void MenuHandler(object sender, System.EventArgs e)
		{
			try
			{
				if (MMainFileExit == sender)
				{
					Application.Exit();
				}
				else if (MMainOptionLogClear == sender)
				{
					m_Log.Clear();
				}
				else if (MMainOptionLogSaveAs == sender)
				{
					m_Log.SaveAs();
				}
				else if (MMainViewRefresh == sender)
				{
					RefreshResourceTree();
				}
				else if (MMainHelpAbout == sender)
				{
					new VersionInfoDialog(Assembly.GetExecutingAssembly()).ShowDialog();
				}
			}
			catch (System.Exception exp)
			{
				MessageBox.Show(exp.Message);
			}
		}
		private void UpdateHandler(object sender, EventArgs e)
		{
			try
			{
				// With nothing selected this throws and the message is shown; series nodes carry
				// no Tag, so selecting one does nothing.
				Instrument obj = c_ResourceTree.SelectedNode.Tag as Instrument;
				if (obj!=null)
				{
					m_Controller.Start(obj);
				}
			}
			catch (Exception exp)
			{
				System.Windows.Forms.MessageBox.Show(exp.Message);
			}
		}
		private void ResourceTreeHandler(object sender, TreeViewEventArgs e)
		{
		}

		private void RefreshResourceTree()
		{
			c_ResourceTree.Nodes.Clear();
			foreach (Instrument obj in m_Configuration.FindResource())
			{
				try
				{
					// Each instrument is opened only long enough to read its identity string, and
					// is closed in finally even when the check fails.
					obj.Open();
					IDN idn = new MELTETIX.Util.IDN(obj.IDN());
					// Only devices whose identity reports the same product name that the class
					// derives from its product ID are listed; others, and any that throw, are
					// dropped without notice.
					if (idn.ProductName.Equals(obj.ProductName))
					{
						string SeriesName = obj.SeriesName;
						TreeNode nd = new TreeNode(string.Format("{0} - {1}", obj.ProductName, obj.SerialNo));
						// Series nodes are keyed by series name, so every ZM237x device shares one
						// "ZM" parent with children such as "<product> - <serial>".
						if(c_ResourceTree.Nodes.ContainsKey(SeriesName))
						{
							c_ResourceTree.Nodes.Find(SeriesName, false)[0].Nodes.Add(nd);
							nd.Tag = obj;
						}
						else
						{
							c_ResourceTree.Nodes.Add(SeriesName,SeriesName).Nodes.Add(nd);
							nd.Tag = obj;
						}
					}
				}
				catch (System.Exception)
				{
				}
				finally
				{
					obj.Close();
				}
			}
			c_ResourceTree.ExpandAll();
		}

		#region − IControllerListener members −
	
		public void ControllerProgressChanged(Object sender, ProgressChangedEventArgs e)
		{
			try
			{
				// Only Action.EventArgs states are handled; the AbortException state sent by
				// Controller is ignored here.
				if (e.UserState is Action.EventArgs)
				{
					Action.EventArgs arg = (Action.EventArgs)e.UserState;
					switch (arg.Code)
					{
						case Action.Event.Entry	: m_Log.WriteLine(); m_Log.WriteLine(">> {0}", arg.ToString()); break;
						// Run events may carry no text, and only those with text are logged.
						case Action.Event.Run		: if (arg.ToString() != null) { m_Log.WriteLine(" {0}", arg.ToString()); } break;
						case Action.Event.Exit	: m_Log.WriteLine("<< {0}", arg.ToString()); break;
					}
					// Percentages above the bar's Maximum are capped, so a long polling loop in an
					// action cannot push the value out of range.
					c_ProgressBar.Value = (e.ProgressPercentage > c_ProgressBar.Maximum) ? c_ProgressBar.Maximum : e.ProgressPercentage;
				}
			}
			catch (Exception exp)
			{
				System.Windows.Forms.MessageBox.Show(exp.Message);
			}
		}

		public void ControllerCompleted(Object sender, RunWorkerCompletedEventArgs e)
		{
			// Reset after every run, whether it finished, aborted or failed.
			c_ProgressBar.Value = 0;
		}
			
		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.MMain = new System.Windows.Forms.MenuStrip();
			this.MMainFile = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainFileExit = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainView = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainViewRefresh = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainOption = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainOptionLog = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainOptionLogClear = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainOptionLogSaveAs = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.MMainHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.MStatusBar = new System.Windows.Forms.StatusStrip();
			this.MStatusBarDateTime = new System.Windows.Forms.ToolStripStatusLabel();
			this.c_Update = new System.Windows.Forms.Button();
			this.c_ResourceTree = new System.Windows.Forms.TreeView();
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
			this.c_ProgressBar = new System.Windows.Forms.ProgressBar();
			this.c_Log = new System.Windows.Forms.TextBox();
			this.TMonitor = new System.Windows.Forms.Timer(this.components);
			this.MMain.SuspendLayout();
			this.MStatusBar.SuspendLayout();
			this.tableLayoutPanel1.SuspendLayout();
			this.tableLayoutPanel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// MMain
			// 
			this.MMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.MMainFile,
				this.MMainView,
				this.MMainOption,
				this.MMainHelp});
			this.MMain.Location = new System.Drawing.Point(0, 0);
			this.MMain.Name = "MMain";
			this.MMain.Size = new System.Drawing.Size(492, 26);
			this.MMain.TabIndex = 0;
			this.MMain.Text = "menuStrip1";
			// 
			// MMainFile
			// 
			this.MMainFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.MMainFileExit});
			this.MMainFile.Name = "MMainFile";
			this.MMainFile.Size = new System.Drawing.Size(40, 22);
			this.MMainFile.Text = "&File";
			// 
			// MMainFileExit
			// 
			this.MMainFileExit.Name = "MMainFileExit";
			this.MMainFileExit.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.X)));
			this.MMainFileExit.Size = new System.Drawing.Size(145, 22);
			this.MMainFileExit.Text = "E&xit";
			this.MMainFileExit.Click += new System.EventHandler(this.MenuHandler);
			// 
			// MMainView
			// 
			this.MMainView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.MMainViewRefresh});
			this.MMainView.Name = "MMainView";
			this.MMainView.Size = new System.Drawing.Size(48, 22);
			this.MMainView.Text = "&View";
			// 
			// MMainViewRefresh
			// 
			this.MMainViewRefresh.Name = "MMainViewRefresh";
			this.MMainViewRefresh.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.R)));
			this.MMainViewRefresh.Size = new System.Drawing.Size(167, 22);
			this.MMainViewRefresh.Text = "&Refresh";
			this.MMainViewRefresh.Click += new System.EventHandler(this.MenuHandler);
			// 
			// MMainOption
			// 
			this.MMainOption.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.MMainOptionLog});
			this.MMainOption.Name = "MMainOption";
			this.MMainOption.Size = new System.Drawing.Size(58, 22);
			this.MMainOption.Text = "&Option";
			// 
			// MMainOptionLog
			// 
			this.MMainOptionLog.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.MMainOptionLogClear,
				this.MMainOptionLogSaveAs});
			this.MMainOptionLog.Name = "MMainOptionLog";
			this.MMainOptionLog.Size = new System.Drawing.Size(97, 22);
			this.MMainOptionLog.Text = "&Log";
			// 
			// MMainOptionLogClear
			// 
			this.MMainOptionLogClear.Name = "MMainOptionLogClear";
			this.MMainOptionLogClear.Size = new System.Drawing.Size(135, 22);
			this.MMainOptionLogClear.Text = "&Clear";
			this.MMainOptionLogClear.Click += new System.EventHandler(this.MenuHandler);
			// 
			// MMainOptionLogSaveAs
			// 
			this.MMainOptionLogSaveAs.Name = "MMainOptionLogSaveAs";
			this.MMainOptionLogSaveAs.Size = new System.Drawing.Size(135, 22);
			this.MMainOptionLogSaveAs.Text = "Save &As...";
			this.MMainOptionLogSaveAs.Click += new System.EventHandler(this.MenuHandler);
			// 
			// MMainHelp
			// 
			this.MMainHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.MMainHelpAbout});
			this.MMainHelp.Name = "MMainHelp";
			this.MMainHelp.Size = new System.Drawing.Size(46, 22);
			this.MMainHelp.Text = "&Help";
			// 
			// MMainHelpAbout
			// 
			this.MMainHelpAbout.Name = "MMainHelpAbout";
			this.MMainHelpAbout.Size = new System.Drawing.Size(122, 22);
			this.MMainHelpAbout.Text = "&About...";
			this.MMainHelpAbout.Click += new System.EventHandler(this.MenuHandler);
			// 
			// MStatusBar
			// 
			this.MStatusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.MStatusBarDateTime});
			this.MStatusBar.Location = new System.Drawing.Point(0, 251);
			this.MStatusBar.Name = "MStatusBar";
			this.MStatusBar.Size = new System.Drawing.Size(492, 22);
			this.MStatusBar.TabIndex = 1;
			this.MStatusBar.Text = "statusStrip1";
			// 
			// MStatusBarDateTime
			// 
			this.MStatusBarDateTime.Name = "MStatusBarDateTime";
			this.MStatusBarDateTime.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.MStatusBarDateTime.Size = new System.Drawing.Size(3, 17);
			this.MStatusBarDateTime.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// c_Update
			// 
			this.c_Update.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.c_Update.Location = new System.Drawing.Point(215, 192);
			this.c_Update.Name = "c_Update";
			this.c_Update.Size = new System.Drawing.Size(88, 24);
			this.c_Update.TabIndex = 3;
			this.c_Update.Text = "Update";
			this.c_Update.UseVisualStyleBackColor = true;
			this.c_Update.Click += new System.EventHandler(this.UpdateHandler);
			// 
			// c_ResourceTree
			// 
			this.c_ResourceTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.c_ResourceTree.Location = new System.Drawing.Point(3, 3);
			this.c_ResourceTree.Name = "c_ResourceTree";
			this.c_ResourceTree.Size = new System.Drawing.Size(174, 219);
			this.c_ResourceTree.TabIndex = 4;
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 2;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 180F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Controls.Add(this.c_ResourceTree, 0, 0);
			this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 1, 0);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 26);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 1;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(492, 225);
			this.tableLayoutPanel1.TabIndex = 6;
			// 
			// tableLayoutPanel2
			// 
			this.tableLayoutPanel2.ColumnCount = 1;
			this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel2.Controls.Add(this.c_Update, 0, 2);
			this.tableLayoutPanel2.Controls.Add(this.c_ProgressBar, 0, 1);
			this.tableLayoutPanel2.Controls.Add(this.c_Log, 0, 0);
			this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel2.Location = new System.Drawing.Point(183, 3);
			this.tableLayoutPanel2.Name = "tableLayoutPanel2";
			this.tableLayoutPanel2.RowCount = 3;
			this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
			this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
			this.tableLayoutPanel2.Size = new System.Drawing.Size(306, 219);
			this.tableLayoutPanel2.TabIndex = 5;
			// 
			// c_ProgressBar
			// 
			this.c_ProgressBar.Dock = System.Windows.Forms.DockStyle.Fill;
			this.c_ProgressBar.Location = new System.Drawing.Point(3, 162);
			this.c_ProgressBar.Name = "c_ProgressBar";
			this.c_ProgressBar.Size = new System.Drawing.Size(300, 24);
			this.c_ProgressBar.TabIndex = 5;
			// 
			// c_Log
			// 
			this.c_Log.BackColor = System.Drawing.Color.White;
			this.c_Log.Dock = System.Windows.Forms.DockStyle.Fill;
			this.c_Log.Location = new System.Drawing.Point(3, 3);
			this.c_Log.Multiline = true;
			this.c_Log.Name = "c_Log";
			this.c_Log.ReadOnly = true;
			this.c_Log.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.c_Log.Size = new System.Drawing.Size(300, 153);
			this.c_Log.TabIndex = 6;
			this.c_Log.WordWrap = false;
			// 
			// TMonitor
			// 
			this.TMonitor.Interval = 500;
			this.TMonitor.Tick += new System.EventHandler(this.TimerHandler);
			// 
			// View
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(492, 273);
			this.Controls.Add(this.tableLayoutPanel1);
			this.Controls.Add(this.MStatusBar);
			this.Controls.Add(this.MMain);
			this.MainMenuStrip = this.MMain;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "View";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "FG400 Firmware Updater";
			this.Load += new System.EventHandler(this.View_Load);
			this.MMain.ResumeLayout(false);
			this.MMain.PerformLayout();
			this.MStatusBar.ResumeLayout(false);
			this.MStatusBar.PerformLayout();
			this.tableLayoutPanel1.ResumeLayout(false);
			this.tableLayoutPanel2.ResumeLayout(false);
			this.tableLayoutPanel2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
