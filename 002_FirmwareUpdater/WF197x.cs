/*
 * Updates the firmware of two company models and two ODM models through an instrument driver,
 * using four steps the constructor registers in order. Check compares the identification reply
 * with the newest, updatable and product rules and aborts on the first mismatch. Setup clears
 * status and arms bits 2, 4 and 8 of the questionable register. SendImage writes the ROM file as
 * one length-prefixed block, and Update waits on the status byte, then turns the questionable
 * register into a result message. Start fixes the ROM path, using a file dialog when the base
 * class supplies none.
 */
namespace MELTETIX.FirmwareUpdater
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.ComponentModel;
    using System.Xml;
    using System.IO;
    using System.Windows.Forms;
    using System.Threading;

    using MELTETIX.Util;
    using MELTETIX.FirmwareUpdater.Properties;

    public class WF197x 
        : Instrument
    {
        #region - Inner Class -
        /// <summary>
        /// Flags read from the questionable-status register: 2 means the update completed, 4 a
        /// checksum error and 8 a flash write error. Together they make the 14 written in Setup.
        /// </summary>
        [FlagsAttribute()]
        public enum OPER
        {
            UPD_COMPLETE = 0x0002,
            SUMCHECK_ERROR = 0x0004,
            FLASH_ERROR = 0x0008
        }

        /// <summary>
        /// Decides whether the update may go on. Exit uses the m_IDN that Run filled, so Run must
        /// come first.
        /// </summary>
        private class Check : Action
        {
            //###########################################################################
            #region - Variables -
            private IDN m_IDN = new IDN();
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Constructor -
            public Check(Instrument instrument)
                : base(Resources.ACTION_LABEL_VERIFY_CURRENT_VERSION, instrument)
            { }
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Methods -
            //***************************************************************************
            public override void Run()
            {
                // Parses the identification reply into m_IDN; the version and product checks in
                // Exit work on these fields.
                Util.IDN.Split(m_Instrument.IDN(), ref m_IDN);

                // Both messages are reported at progress 0, showing the current version beside the
                // newest one.
                NotifyRunEvent(0, string.Format("From: {0}", m_IDN.Text));
                NotifyRunEvent(0, string.Format("To  : {0}", m_Instrument.NewestVersion()));

                NotifyProgressEvent();
            }


            public override void Exit()
            {
                // The order fixes which message wins. Being already current is reported before an
                // unsupported version or a wrong product, and each abort writes its message into
                // m_Result while throwing.
                if (m_Instrument.IsNewestVersion(m_IDN))
                    throw new AbortException(this, m_Result = Resources.MSG_UPDATE_NOT_REQUIRED);

                if (!m_Instrument.IsUpdatableVersion(m_IDN))
                    throw new AbortException(this, m_Result = Resources.MSG_UPDATE_UNSUPPORTED);

                if (!m_Instrument.IsCorrectProductName(m_IDN))
                    throw new AbortException(this, m_Result = Resources.MSG_UPDATE_WRONG_PRODUCT);

                // Only passing all three checks reaches MSG_OK and base.Exit; every abort leaves
                // without calling base.Exit.
                m_Result = Resources.MSG_OK;
                base.Exit();
            }
            //***************************************************************************
            #endregion
            //###########################################################################
        }

        private class Setup : Action
        {
            //###########################################################################
            #region - Variables -
            private IDN m_IDN = new IDN();
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Constructor -
            public Setup(Instrument instrument)
                : base(Resources.ACTION_LABEL_SETUP_DEVICE, instrument)
            { }
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Methods -
            //***************************************************************************
            public override void Entry(BackgroundWorker worker)
            {
                base.Entry(worker);
                // Sets a 60000 driver timeout for the setup step; the later steps replace it with
                // their own values.
                m_Instrument.Driver.Timeouts = 60000;
            }


            public override void Run()
            {
                // *CLS empties the status event registers and the error queue, so leftover bits
                // cannot be read as this update's outcome.
                m_Instrument.Driver.Write("*CLS");
                Thread.Sleep(100);

                // Latches bits 2, 4 and 8 (14) on rising edges only, with NTR 0 ignoring falling
                // edges, and enables them into the status byte's questionable summary bit that
                // Update waits for. A 100 ms pause follows each write.
                m_Instrument.Driver.Write(":STAT:QUES:PTR 14");
                Thread.Sleep(100);
                m_Instrument.Driver.Write(":STAT:QUES:NTR 0");
                Thread.Sleep(100);
                m_Instrument.Driver.Write(":STAT:QUES:ENAB 14");
                Thread.Sleep(100);

                m_Result = Resources.MSG_FINISHED;
            }
            //***************************************************************************
            #endregion
            //###########################################################################
        }

        private class SendImage : Action
        {
            //###########################################################################
            #region - Variables -
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Constructor -
            public SendImage(Instrument instrument)
                : base(Resources.ACTION_LABEL_SEND, instrument)
            { }
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Methods -
            //***************************************************************************
            public override void Entry(BackgroundWorker worker)
            {
                base.Entry(worker);

                // Announces the transfer with argument 0 and pauses 100 ms; Run then sends the
                // data with argument 1.
                m_Instrument.Driver.Write(":DIAG:TRAC:UPD 0,");
                Thread.Sleep(100);
            }


            /// <summary>
            /// Sends the image as an IEEE 488.2 definite-length block: ':DIAG:TRAC:UPD 1,#', then
            /// the digit count of the length, the length, the bytes and a newline. A 2048-byte
            /// image gives the header ':DIAG:TRAC:UPD 1,#42048', 23 bytes, making a buffer of 23 +
            /// 2048 + 1. The 1000000 timeout covers the long write.
            /// </summary>
            public override void Run()
            {
                m_Instrument.Driver.Timeouts = 1000000;     // 약 17분

                byte[] image = GetRomImage(m_Instrument.GetROMFileName());

                NotifyRunEvent(0);

                byte[] data = System.Text.Encoding.ASCII.GetBytes(string.Format(":DIAG:TRAC:UPD 1,#{0}{1}", image.Length.ToString().Length, image.Length));
                // Keeps the header size before the resize changes data.Length; it is the offset at
                // which the image bytes are copied.
                int dataLength = data.Length;

                Array.Resize<byte>(ref data, data.Length + image.Length + 1);
                Array.Copy(image, 0, data, dataLength, image.Length);
                // The last byte is the low byte of the char '\n', which is 0x0A on little-endian
                // hosts, in the slot the extra +1 of the resize made.
                data[data.Length - 1] = BitConverter.GetBytes('\n')[0];

                m_Instrument.Driver.Write(data);

                NotifyRunEvent(100);

                Thread.Sleep(100);

                // Reports only that the block was written; whether the device accepted it is
                // decided in Update.
                m_Result = Resources.MSG_FINISHED;
            }

            /// <summary>
            /// Loads the complete file in one read, using FileInfo.Length as the count. The using
            /// block closes the file on success or exception.
            /// </summary>
            private byte[] GetRomImage(string fname)
            {
                FileInfo fi = new FileInfo(fname);
                using (BinaryReader reader = new BinaryReader(fi.Open(FileMode.Open, FileAccess.Read)))
                {
                    return reader.ReadBytes((int)fi.Length);
                }
            }
            //***************************************************************************
            #endregion
            //###########################################################################
        }

        private class Update : Action
        {
            //###########################################################################
            #region - Variables -
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Constructor -
            public Update(Instrument instrument)
                : base(Resources.ACTION_LABEL_UPDATE, instrument)
            { }
            #endregion
            //###########################################################################

            //###########################################################################
            #region - Methods -
            //***************************************************************************
            public override void Entry(BackgroundWorker worker)
            {
                base.Entry(worker);

            }


            public override void Run()
            {
                // Uses a 1000 timeout for the status-byte reads in the loop, in place of the long
                // transfer timeout.
                m_Instrument.Driver.Timeouts = 1000;

                //FLASH 갱신 시작
                int cnt = 0;
                int ret;
                // Reads the status byte every second and stops once value 8 is set. Under the SCPI
                // status model that is the questionable summary bit, which any of the bits enabled
                // by ENAB 14 raises, so success as well as failure stops the wait;
                // OPER.FLASH_ERROR supplies only the number 8. cnt grows by one per pass and is
                // sent as progress.
                while (true)
                {
                    ret = m_Instrument.Driver.ReadStatusByte();
                    if ((ret & (int)OPER.FLASH_ERROR) == (int)OPER.FLASH_ERROR)
                    {
                        NotifyRunEvent(100);
                        break;
                    }
                    else
                    {
                        Thread.Sleep(1000);

                        NotifyRunEvent(++cnt);
                    }
                }

                //설치 결과 확인.            
                m_Instrument.Driver.Write(":STAT:QUES?");
                Thread.Sleep(100);
                // Gets the questionable event register as text. When the reply is empty, no bits
                // are decoded and the result stays MSG_UNKNOWN_ERR.
                string msg = m_Instrument.Driver.Read();
                if (!msg.Equals(""))
                {
                    // A non-numeric reply makes Convert.ToInt32 throw FormatException before any
                    // flag is tested.
                    int res = Convert.ToInt32(msg);

                    // Completion is checked first, then checksum, then flash. So 10 (2|8) reports
                    // success, 12 (4|8) reports a checksum error, and a value with none of the
                    // three bits reports unknown.
                    if ((res & (int)OPER.UPD_COMPLETE) == (int)OPER.UPD_COMPLETE)
                        m_Result = Resources.MSG_UPDATE_SUCCESS;
                    else if ((res & (int)OPER.SUMCHECK_ERROR) == (int)OPER.SUMCHECK_ERROR)
                        m_Result = Resources.MSG_UPDATE_CHECKSUM_ERR;
                    else if ((res & (int)OPER.FLASH_ERROR) == (int)OPER.FLASH_ERROR)
                        m_Result = Resources.MSG_UPDATE_WRITE_ERR;
                    else
                        m_Result = Resources.MSG_UNKNOWN_ERR;

                    // Leaves here so the fallback assignment after the block cannot replace the
                    // decoded message.
                    return;
                }

                m_Result = Resources.MSG_UNKNOWN_ERR;
            }


            /// <summary>
            /// Builds a restart line only when the success message was stored. The :DIAG:ADJ:OFF
            /// command goes out for every result, then base.Exit runs, and the modal box shows the
            /// result and the optional restart line.
            /// </summary>
            public override void Exit()
            {
                string restart = "";
                if (m_Result == Resources.MSG_UPDATE_SUCCESS)
                    restart = Resources.MSG_RESTART;

                m_Instrument.Driver.Write(":DIAG:ADJ:OFF");

                base.Exit();

                MessageBox.Show(string.Format("{0}\r\n{1}", m_Result, restart), "Message");
            }
            //***************************************************************************
            #endregion
            //###########################################################################
        }
        #endregion
        //###########################################################################

        //###########################################################################
        #region - Variables -
        private string m_RomImageFile = "";
        #endregion
        //###########################################################################

        //###########################################################################
        #region - Constructor -
        public WF197x(Driver drv, XmlNode ctx)
            : base(drv, ctx)
        {
            // Registers the steps as part of construction, once the base constructor has stored
            // the driver and XML node.
            Factory();
        }
        #endregion
        //###########################################################################

        //###########################################################################
        #region - Methods -
        //***************************************************************************
        protected override void Factory()
        {
            // Adds Check, Setup, SendImage and Update in that order. Update decodes the bits Setup
            // armed after the image from SendImage has been written.
            Add(new Check(this));
            Add(new Setup(this));
            Add(new SendImage(this));
            Add(new Update(this));
        }


        /// <summary>
        /// Maps the two company names and the two ODM names to this type. Dictionary.Add throws
        /// ArgumentException on a name that is already a key.
        /// </summary>
        public static void Mapping(ref Dictionary<string, Type> val)
        {
            val.Add(Product.WF1973.Name, typeof(WF197x));
            val.Add(Product.WF1974.Name, typeof(WF197x));

            val.Add(OdmProduct.WF4917.Name, typeof(WF197x));
            val.Add(OdmProduct.WF4918.Name, typeof(WF197x));
        }
        //***************************************************************************

        //***************************************************************************
        /// <summary>
        /// SeriesName
        /// </summary>
        public override string SeriesName
        {
            get { return "FG"; }
        }


        public override string ProductName
        {
            get
            {
                string name = "";

                // The company vendor id is tested first. When it matches, only the two company
                // product ids count, the ODM pairs are not checked, and an unknown id yields the
                // empty string.
                if (Driver.VenderID == Company.VenderID)
                {
                    if (Driver.ProductID == Product.WF1973.ID)
                        name = Product.WF1973.Name;
                    else if (Driver.ProductID == Product.WF1974.ID)
                        name = Product.WF1974.Name;
                }
                else if (Driver.VenderID == OdmProduct.WF4917.VID && Driver.ProductID == OdmProduct.WF4917.PID)
                {
                    // Each ODM entry needs both its own vendor id and product id to match; no
                    // match at all leaves the empty string.
                    name = OdmProduct.WF4917.Name;
                }
                else if (Driver.VenderID == OdmProduct.WF4918.VID && Driver.ProductID == OdmProduct.WF4918.PID)
                {
                    name = OdmProduct.WF4918.Name;
                }

                return name;
            }
        }
        //***************************************************************************

        //***************************************************************************
        public override bool Start()
        {
            // Romfile 얻어오기 // 없는 경우 dialog 표시
            m_RomImageFile = base.GetROMFileName();

            // base.GetROMFileName is called, not this class's override, which would return the
            // still-empty m_RomImageFile. An empty base result opens a .rom file dialog.
            if (m_RomImageFile == "")
            {
                using (OpenFileDialog open = new OpenFileDialog())
                {
                    open.Filter = "*.rom|*.rom";

                    // A cancelled dialog makes Start return false with no path stored.
                    if (open.ShowDialog() != DialogResult.OK)
                        return false;

                    m_RomImageFile = open.FileName;
                }
            }

            return true;
        }


        /// <summary>
        /// Gives SendImage the path fixed in Start through virtual dispatch; the path is empty
        /// until Start has returned true.
        /// </summary>
        public override string GetROMFileName()
        {
            return m_RomImageFile;
        }
        //***************************************************************************
        #endregion
        //###########################################################################
    }
} //! namespace MELTETIX.FirmwareUpdater
