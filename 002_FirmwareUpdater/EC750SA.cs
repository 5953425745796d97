/*
 * Runs the firmware update for the EC750SA, pushing the ROM image to it in chunks of at most 8192
 * bytes. Its four steps are queued in the constructor. Check compares the identity reply with the
 * configured target and aborts when no update applies. Setup waits while the unit is busy,
 * SendImage begins a transfer and streams the file, and Update ends the transfer, waits for the
 * write and reads the error queue. GetROMFileName only returns a path after Start has chosen one,
 * so Start must run before SendImage.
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
    public class EC750SA : Instrument
    {
        string m_RomImageFile = "";

        public EC750SA(Driver drv, XmlNode ctx) : base(drv, ctx)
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

        /// <summary>
        /// Registers this class under the single EC750SA name. A second registration of that name
        /// would make Dictionary.Add throw.
        /// </summary>
        public static void Mapping(ref Dictionary<string,Type> val)
        {
			val.Add(Product.EC750SA.Name, typeof(EC750SA));
        }

        public override string SeriesName {
            get { return "EC"; }
        }

        /// <summary>
        /// The vendor ID alone decides here. The company's ID yields the EC750SA name; any other
        /// gives an empty string for Check.Exit to compare.
        /// </summary>
        public override string ProductName {
            get
            { 
                string result = "";
                if (Driver.VenderID == Company.VenderID) {
					result = Product.EC750SA.Name;
				}

                return result; 
            }
        }

        /// <summary>
        /// Prefers the image named in the configuration. With none, it asks for a .rom file and
        /// returns false if the user cancels.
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

        [Flags]
        public enum OPER
        {
            /// <summary>
            /// Value 2; this is the BUSY bit tested in Setup and Update.
            /// </summary>
            BUSY = (1 << 1),
        };

        #region AttachedClasses...
        //**************************************************************************
        private class Check : Action
        {
            private Util.IDN m_IDN = new Util.IDN();

            public Check(Instrument instrument) : base(Properties.Resources.ACTION_LABEL_VERIFY_CURRENT_VERSION, instrument) { }

            /// <summary>
            /// Fills m_IDN for Exit to test and reports the From and To versions. It then sweeps
            /// progress from 0 to 99.
            /// </summary>
            public override void Run()
            {
                Util.IDN.Split(m_Instrument.IDN(), ref m_IDN);
                NotifyRunEvent(0, string.Format("From: {0}", m_IDN.Text));
                NotifyRunEvent(0, string.Format("To  : {0}", m_Instrument.NewestVersion()));
                NotifyProgressEvent();
            }

            /// <summary>
            /// Tests run in this order: newest version first, then the allowed source versions,
            /// then the product name. The first one that fails throws with its message and skips
            /// base.Exit, so this step sends no Exit event on abort.
            /// </summary>
            public override void Exit()
            {
                if (m_Instrument.IsNewestVersion(m_IDN)) {
                    throw new AbortException(this, m_Result = MELTETIX.FirmwareUpdater.Properties.Resources.MSG_UPDATE_NOT_REQUIRED);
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
                // Later steps share this Driver, so the raised timeout also covers their queries.
                m_Instrument.Driver.Timeouts = 60000;
            }

            public override void Run()
            {
                // Checks the register every 100 ms. A value such as 2 or 3 has the BUSY bit and
                // keeps waiting; a value such as 0 or 1 ends the wait.
                while (true) {
                    int cond = m_Instrument.OperationConditionRegister();
                    if ((cond & (int)OPER.BUSY) != (int)OPER.BUSY) {
                        break;
                    }

                    Thread.Sleep(100);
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
                // Announces the start of a transfer ahead of the data chunks.
                m_Instrument.Driver.Write(":DIAG:DATA:BEGIN");
            }

            public override void Run()
            {
                // Sets the chunk size. Each command frames one chunk as '#', the number of digits
                // in its length, the length, the bytes and a newline. A 10000-byte image goes out
                // as #48192 then #41808, with progress reports of 0 and 81 taken before each
                // offset grows.
                int val_size = 8192;
                byte[] buf = GetRomImage(m_Instrument.GetROMFileName());

                NotifyRunEvent(0);
                int cnt = 0;
                while (cnt < buf.Length) {
                    int size = Math.Min(val_size, buf.Length - cnt);
                    byte[] cmd = Encoding.ASCII.GetBytes(String.Format(":DIAG:DATA:UPDATE #{0}{1}", size.ToString().Length, size));
                    int s_cnt = cmd.Length;

                    // Makes room for the chunk and one newline byte after the ASCII header.
                    Array.Resize<byte>(ref cmd, cmd.Length + size + 1);
                    Array.Copy(buf, cnt, cmd, s_cnt, size);
                    cmd[cmd.Length - 1] = BitConverter.GetBytes('\n')[0];

                    m_Instrument.Driver.Write(cmd);
                    NotifyRunEvent((100 * cnt) / buf.Length);

                    Thread.Sleep(100);
                    // Adding a whole chunk, even after the shorter last one, pushes cnt past the
                    // length and stops the loop.
                    cnt += val_size;
                }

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
                // Tells the unit the transfer is done so it can start writing.
                m_Instrument.Driver.Write(":DIAG:DATA:END");
            }

            public override void Run()
            {
                // Progress grows by 5 for each 500 ms the unit stays busy. It is set to 100 once
                // BUSY clears.
                int cnt = 0;
                while (true) {
                    int cond = m_Instrument.OperationConditionRegister();
                    if ((cond & (int)OPER.BUSY) != (int)OPER.BUSY) {
                        break;
                    }
                    Thread.Sleep(500);
                    NotifyRunEvent(cnt += 5);
                }
                NotifyRunEvent(100);
            }

            public override void Exit()
            {
                string msg = "";
                // The update counts as a success only when the error queue reply contains "No
                // error"; then the restart hint is added. base.Exit reports the result before the
                // message box blocks.
                string e = m_Instrument.Driver.Query(":SYST:ERR?");
                if (e.Contains("No error")) {
                    m_Result = Properties.Resources.MSG_UPDATE_SUCCESS;
                    msg = Properties.Resources.MSG_RESTART;
                } else {
                    m_Result = Properties.Resources.MSG_UPDATE_WRITE_ERR;
                }
                base.Exit();
                System.Windows.Forms.MessageBox.Show(String.Format("{0}\r\n{1}", m_Result, msg), "Message");
            }
        }
        #endregion
    }
}
