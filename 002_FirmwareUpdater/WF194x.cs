/*
 * Drives the firmware update of WF-series units, which take the whole ROM image in one block and
 * signal the result through the questionable status register. Factory queues Check, Setup,
 * SendImage and Update. Setup arms status reporting for the three result bits, and SendImage opens
 * the trace and writes the image. Update waits on the status byte, reads which result bit was set,
 * then sends :DIAG:ADJ:OFF and shows the outcome. Start must pick the ROM file before SendImage
 * reads it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Threading;
using MELTETIX.Util;

namespace MELTETIX.FirmwareUpdater
{
	public class WF194x : Instrument
	{
        string m_RomImageFile = "";

        public WF194x(Driver drv, XmlNode ctx) : base(drv, ctx)
        {
            Factory();
        }

        override protected void Factory()
        {
            Add(new Check(this));
            Add(new Setup(this));
            Add(new SendImage(this));
            Add(new Update(this));
        }

        public static void Mapping(ref Dictionary<string,Type> val)
        {
			// Both product names map to this one class.
			val.Add(Product.WF1947.Name, typeof(WF194x));
			val.Add(Product.WF1948.Name, typeof(WF194x));
        }

        public override string SeriesName { 
            get { return "WF"; } 
        }

        /// <summary>
        /// Requires the company vendor ID and then picks the name by product ID. Any other
        /// combination gives an empty name.
        /// </summary>
        public override string ProductName 
		{ 
			get 
			{
				string result = "";
				if (Driver.VenderID == Company.VenderID) 
				{
					if (Driver.ProductID == Product.WF1947.ID) {
						result = Product.WF1947.Name;
					} 
					else if (Driver.ProductID == Product.WF1948.ID) {
						result = Product.WF1948.Name; 
					}
				}

				return result;
			}
		}

        /// <summary>
        /// Takes the configured image path first and falls back to a .rom file dialog. It returns
        /// false when the dialog is cancelled.
        /// </summary>
        public override bool Start()
        {
            m_RomImageFile = base.GetROMFileName();
            if (m_RomImageFile == "") {
                using (OpenFileDialog ofd = new OpenFileDialog()) {
                    ofd.Filter = "*.rom|*.rom";
                    if (ofd.ShowDialog() != DialogResult.OK) {
                        return false;
                    }
                    m_RomImageFile = ofd.FileName;
                }
            }
            return true;
        }

        public override string GetROMFileName()
        {
            return m_RomImageFile;
        }
        #region Enums...
        /// <summary>
        /// Bit values 2, 4 and 8; together they make 14, the mask Setup writes to the questionable
        /// registers.
        /// </summary>
        [Flags]
        public enum OPER
        {
            UPD_COMPLETE    = (1 << 1), // ROMの転送が完了
            SUMCHECK_ERROR  = (1 << 2), // チェックサムエラー（BUSY状態に遷移しているか）
            FLASH_ERROR     = (1 << 3), // フラッシュへの書込みエラー
        };
        #endregion

        #region AttachedClasses...
        //**************************************************************************
        private class Check : Action
        {
            private Util.IDN m_IDN = new Util.IDN();

            public Check(Instrument instrument) : base(Properties.Resources.ACTION_LABEL_VERIFY_CURRENT_VERSION, instrument) { }

            public override void Run()
            {
                Util.IDN.Split(m_Instrument.IDN(), ref m_IDN);
                NotifyRunEvent(0, string.Format("From: {0}", m_IDN.Text));
                NotifyRunEvent(0, string.Format("To  : {0}", m_Instrument.NewestVersion()));

                NotifyProgressEvent();
            }

            public override void Exit()
            {
                if (m_Instrument.IsNewestVersion(m_IDN)) {
                    throw new AbortException(this, m_Result = FirmwareUpdater.Properties.Resources.MSG_UPDATE_NOT_REQUIRED);
                }
                else if (!m_Instrument.IsUpdatableVersion(m_IDN)) {
                    throw new AbortException(this, m_Result = Properties.Resources.MSG_UPDATE_UNSUPPORTED);
                }
                else if (!m_Instrument.IsCorrectProductName(m_IDN)) {
                    throw new AbortException(this, m_Result = Properties.Resources.MSG_UPDATE_WRONG_PRODUCT);
                }
                m_Result = Properties.Resources.MSG_OK;
                base.Exit();
            }
        }
        //**************************************************************************
        private class Setup : Action
        {
            Util.IDN m_IDN = new Util.IDN();
            public Setup(Instrument instrument) : base(Properties.Resources.ACTION_LABEL_SETUP_DEVICE, instrument) { }

            public override void Entry(BackgroundWorker worker)
            {
                base.Entry(worker);
                m_Instrument.Driver.Timeouts = 60000;
            }

            /// <summary>
            /// Clears status, then sets the questionable positive-transition filter to 14 and the
            /// negative one to 0, so only a bit going from 0 to 1 is latched. Enabling the same 14
            /// lets a latched result set the summary bit that Update polls. The 100 ms pauses space
            /// out the writes.
            /// </summary>
            public override void Run()
            {
                {
                    m_Instrument.Driver.Write("*CLS");
                    System.Threading.Thread.Sleep(100);

                    m_Instrument.Driver.Write(":STAT:QUES:PTR 14");
                    System.Threading.Thread.Sleep(100);

                    m_Instrument.Driver.Write(":STAT:QUES:NTR 0");
                    System.Threading.Thread.Sleep(100);

                    m_Instrument.Driver.Write(":STAT:QUES:ENAB 14");
                    System.Threading.Thread.Sleep(100);
                }

                m_Result = Properties.Resources.MSG_FINISHED;
            }
        }
        //**************************************************************************
        private class SendImage : Action
        {
            public SendImage(Instrument instrument) : base(Properties.Resources.ACTION_LABEL_SEND, instrument) { }

            public override void Entry(BackgroundWorker worker)
            {
                base.Entry(worker);
                // Sends the opening form of the trace command before Run writes the data form
                // carrying the image.
                m_Instrument.Driver.Write(":DIAG:TRAC:UPD 0,");
                System.Threading.Thread.Sleep(100);
            }

            public override void Run()
            {
                // The very long timeout covers writing the whole image in one call.
                m_Instrument.Driver.Timeouts = 1000000;
                byte[] buf = GetRomImage(m_Instrument.GetROMFileName());

                NotifyRunEvent(0);

                // Builds a single definite-length block for the entire image: a 262144-byte file
                // gives the header #6262144, with six length digits. Progress therefore jumps from
                // 0 straight to 100.
                byte[] cmd = Encoding.ASCII.GetBytes(string.Format(":DIAG:TRAC:UPD 1,#{0}{1}", buf.Length.ToString().Length, buf.Length));
                int s_cnt = cmd.Length;

                Array.Resize<byte>(ref cmd, cmd.Length + buf.Length + 1);
                Array.Copy(buf, 0, cmd, s_cnt, buf.Length);
                cmd[cmd.Length - 1] = BitConverter.GetBytes('\n')[0];

                m_Instrument.Driver.Write(cmd);

                NotifyRunEvent(100);

                Thread.Sleep(100);

                m_Result = Properties.Resources.MSG_FINISHED;
            }

            private byte[] GetRomImage(string fname)
            {
                FileInfo fi = new FileInfo(fname);
                using (BinaryReader bin = new BinaryReader(fi.Open(FileMode.Open, FileAccess.Read)))
                return bin.ReadBytes((int)fi.Length);
            }
        }
        //**************************************************************************
        private class Update : Action
        {
            public Update(Instrument instrument) : base(Properties.Resources.ACTION_LABEL_UPDATE, instrument) { }

            public override void Entry(BackgroundWorker worker)
            {
                base.Entry(worker);
            }

            public override void Run()
            {
                // Short timeout for the status byte reads in the loop below.
                m_Instrument.Driver.Timeouts = 1000;
                int cnt = 0;
                int stb;
                // Polls once per second, adding 1 to progress each time, until the status byte has
                // bit value 8 set. Under SCPI that bit is the questionable summary fed by the mask
                // Setup enabled. The loop does not look at which result caused it.
                while (true)
                {
                    stb = m_Instrument.Driver.ReadStatusByte();
                    if ((stb & 8) == 8) // ERROR
                    {
                        NotifyRunEvent(100);
                        break; 
                    }

                    Thread.Sleep(1000);
                    NotifyRunEvent(cnt += 1);
                }

                // Reads the questionable event register with a separate write and read, 100 ms
                // apart.
                m_Instrument.Driver.Write(":STAT:QUES?");
                System.Threading.Thread.Sleep(100);
                string val = m_Instrument.Driver.Read();
                if (!val.Equals(""))
                {
                    // Bits are tested in the order complete, checksum, flash, so a reply of 6 (2
                    // plus 4) is reported as success. A reply with none of the three bits, or an
                    // empty reply, gives the unknown-error text.
                    int oper = Convert.ToInt32(val);
                    if ((oper & (int)OPER.UPD_COMPLETE) == (int)OPER.UPD_COMPLETE)
                    {
                        m_Result = FirmwareUpdater.Properties.Resources.MSG_UPDATE_SUCCESS;
                        return;
                    }
                    else if ((oper & (int)OPER.SUMCHECK_ERROR) == (int)OPER.SUMCHECK_ERROR)
                    {
                        m_Result = FirmwareUpdater.Properties.Resources.MSG_UPDATE_CHECKSUM_ERR;
                        return;
                    }
                    else if ((oper & (int)OPER.FLASH_ERROR) == (int)OPER.FLASH_ERROR)
                    {
                        m_Result = FirmwareUpdater.Properties.Resources.MSG_UPDATE_WRITE_ERR;
                        return;
                    }
                    else
                    {
                        m_Result = FirmwareUpdater.Properties.Resources.MSG_UNKNOWN_ERR;
                    }
                }
                else
                {
                    m_Result = FirmwareUpdater.Properties.Resources.MSG_UNKNOWN_ERR;
                }
            }

            /// <summary>
            /// Adds the restart hint only when Run stored the success text, comparing the strings
            /// by value. :DIAG:ADJ:OFF is sent before the Exit event and before the blocking
            /// message box.
            /// </summary>
            public override void Exit()
            {
                string msg = "";
                if (m_Result == FirmwareUpdater.Properties.Resources.MSG_UPDATE_SUCCESS)
                {
                    msg = Properties.Resources.MSG_RESTART;
                }
                m_Instrument.Driver.Write(":DIAG:ADJ:OFF");
                base.Exit();
                System.Windows.Forms.MessageBox.Show(String.Format("{0}\r\n{1}", m_Result, msg), "Message");
            }
        }
        #endregion
    }
}
