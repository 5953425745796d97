/*
 * Updates the firmware of the ZM2371, ZM2372, ZM2375 and ZM2376 as three actions that Controller
 * runs in order. Check compares the current and newest versions and aborts when no update is
 * needed or none is supported. SendImage sets every maintenance enable bit and sends a .rom file
 * as a single block. Update polls the status byte until bit 2 is set, then reads the maintenance
 * condition register to report the result. Start chooses the ROM file before the worker begins and
 * asks the user when the base class gives none; SendImage reads that path back through
 * GetROMFileName.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using MELTETIX.Util;
using MELTETIX.FirmwareUpdater.Properties;


namespace MELTETIX.FirmwareUpdater
{
	public class ZM237x : Instrument
	{
		public ZM237x(MELTETIX.Driver drv, XmlNode ctx)
			: base(drv, ctx)
		{
			// The actions are added in the order they must run.
			Factory();
		}

		protected override void Factory()
		{
			Add(new Check(this));
			Add(new SendImage(this));
			Add(new Update(this));
		}

		public override string SeriesName
		{
			get { return "ZM"; }
		}
		public override string ProductName
		{
			get
			{
				string result = "";
				// An unknown product ID gives an empty string.
				if (MELTETIX.Util.Product.ZM2371.ID == this.Driver.ProductID) { result = MELTETIX.Util.Product.ZM2371.Name; }
				else if (MELTETIX.Util.Product.ZM2372.ID == this.Driver.ProductID) { result = MELTETIX.Util.Product.ZM2372.Name; }
				else if (MELTETIX.Util.Product.ZM2375.ID == this.Driver.ProductID) { result = MELTETIX.Util.Product.ZM2375.Name; }
				else if (MELTETIX.Util.Product.ZM2376.ID == this.Driver.ProductID) { result = MELTETIX.Util.Product.ZM2376.Name; }
				return result;
			}
		}

		private string m_RomImageFile = "";
		public override bool Start()
		{
			m_RomImageFile = base.GetROMFileName();
			if (m_RomImageFile == "")
			{
				using (OpenFileDialog dlg = new OpenFileDialog())
				{
					dlg.Filter = "*.rom|*.rom";
					// Cancelling returns false, so Controller does not start the worker.
					if (dlg.ShowDialog() != DialogResult.OK) { return false; }
					m_RomImageFile = dlg.FileName;
				}
			}
			return true;
		}

		public override string GetROMFileName()
		{
			return m_RomImageFile;
		}

		/// <summary>
		/// All four product names map to this one class; CreateInstance looks them up by the XML
		/// Name attribute.
		/// </summary>
		public static void Mapping(ref Dictionary<string, Type> val)
		{
			val.Add(MELTETIX.Util.Product.ZM2371.Name, typeof(ZM237x));
			val.Add(MELTETIX.Util.Product.ZM2372.Name, typeof(ZM237x));
			val.Add(MELTETIX.Util.Product.ZM2375.Name, typeof(ZM237x));
			val.Add(MELTETIX.Util.Product.ZM2376.Name, typeof(ZM237x));
		}

		class Check : Action
		{
			MELTETIX.Util.IDN m_IDN = new MELTETIX.Util.IDN();

			public Check(Instrument instrument) : base(MELTETIX.FirmwareUpdater.Properties.Resources.ACTION_LABEL_VERIFY_CURRENT_VERSION, instrument) { }

			public override void Run()
			{
				MELTETIX.Util.IDN.Split(m_Instrument.IDN(), ref m_IDN);
				NotifyRunEvent(0, string.Format("From: {0}",m_IDN.Text));
				NotifyRunEvent(0, string.Format("To  : {0}",m_Instrument.NewestVersion()));
				NotifyProgressEvent();	
			}

			public override void Exit()
			{
				// Throwing from Exit stops the remaining actions; Controller shows the message.
				if (m_Instrument.IsNewestVersion(m_IDN)) { throw new AbortException(this, m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_UPDATE_NOT_REQUIRED); }
				if (!m_Instrument.IsUpdatableVersion(m_IDN)) { throw new AbortException(this, m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_UPDATE_UNSUPPORTED); }
				m_Result=MELTETIX.FirmwareUpdater.Properties.Resources.MSG_OK;
				base.Exit();
			}
		}

		class SendImage : Action
		{
			public SendImage(Instrument instrument) : base(MELTETIX.FirmwareUpdater.Properties.Resources.ACTION_LABEL_SEND, instrument) { }

			public override void Entry(BackgroundWorker worker)
			{
				base.Entry(worker);
				// A 60 s timeout covers the one large image write; Exit sets it back to 1000 ms.
				m_Instrument.Driver.Timeouts = 60000;
				m_Instrument.Driver.Write(":INITiate:CONTinuous OFF");
				// 0XFFFF sets all 16 bits of the maintenance enable mask.
				m_Instrument.Driver.Write(string.Format(":DIAGnostic:STATus:MAINTenance:ENABle {0}", 0XFFFF));
			}

			public override void Run()
			{
				NotifyRunEvent(20);
				Write(GetRomImage());
				NotifyProgressEvent(20);
				m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_FINISHED;
			}

			public override void Exit()
			{
				m_Instrument.Driver.Timeouts = 1000;
				base.Exit();
			}

			private byte[] GetRomImage()
			{
				FileInfo info = new FileInfo(m_Instrument.GetROMFileName());
				using (BinaryReader br = new BinaryReader(info.Open(FileMode.Open, FileAccess.Read)))
				{
					// The whole file is read in one call; the int cast limits images to int range.
					return br.ReadBytes((int)info.Length);
				}
			}

			private void Write(byte[] rom)
			{
				// IEEE 488.2 definite-length block header: '#', the digit count of the length,
				// then the length; a 123456-byte image gives "#6123456" followed by its bytes.
				byte[] cmd = Encoding.ASCII.GetBytes(string.Format(":DIAGnostic:DATA:UPDate #{0}{1}", rom.Length.ToString().Length, rom.Length));
				int cnt = cmd.Length;
				// Command and image are joined into one buffer so that they go out in a single
				// write.
				Array.Resize<byte>(ref cmd, cmd.Length + rom.Length);
				Array.Copy(rom, 0, cmd, cnt, rom.Length);
				m_Instrument.Driver.Write(cmd);
			}
		}

		class Update : Action
		{
			public Update(Instrument instrument) : base(MELTETIX.FirmwareUpdater.Properties.Resources.ACTION_LABEL_UPDATE, instrument) { }

			public override void Entry(BackgroundWorker worker)
			{
				base.Entry(worker);
				// Cleared so that a previous run's register value cannot decide this run's result.
				m_MNCR = 0;
			}

			public override void Run()
			{
				int progress =0;
				while (true)
				{
					int stb = m_Instrument.Driver.ReadStatusByte();
					// The loop has no time limit and waits only for bit 0x04; each pass sleeps 500
					// ms and adds 5, so 10 s of waiting reports 100.
					if ((stb & 0x04) != 0)
					{
						NotifyRunEvent(100);
						break;
					}
					else
					{
						Thread.Sleep(500);
						NotifyRunEvent(progress += 5);
					}
				}
				// The register comes back as decimal text; a non-numeric reply throws, and
				// Controller shows the message.
				m_MNCR = Convert.ToInt32(m_Instrument.Driver.Query(":DIAGnostic:STATus:MAINTenance:CONDition?"));
				NotifyRunEvent(100, string.Format("Result : 0x{0:X}", m_MNCR));
				NotifyRunEvent(100, string.Format("Display: {0}", m_Instrument.Driver.Query(":DIAGnostic:LCDCOPy?") ));
			}

			public override void Exit()
			{
				string msg = "";
				m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_UNKNOWN_ERR;
				// Bits are tested in order: 0x0100 success, 0x0200 checksum error, 0x0400 write
				// error, and the first one set wins. For example, 0x0300 reports success, and no
				// bit set leaves the unknown error.
				if ( (m_MNCR & 0x0100) != 0)
				{
					m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_UPDATE_SUCCESS;
					msg = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_RESTART;
				}
				else if ( (m_MNCR & 0x0200) != 0) { m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_UPDATE_CHECKSUM_ERR; }
				else if ( (m_MNCR & 0x0400) != 0) { m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_UPDATE_WRITE_ERR; }
				base.Exit();
				// base.Exit runs before the dialog, so the exit event is sent before the message
				// box blocks the worker thread.
				MessageBox.Show(string.Format("{0}\r\n{1}", m_Result, msg), "Message");
			}

			private int m_MNCR;
		}
	}
}
