/*
 * Talks to a USB test-and-measurement device through a Windows device handle opened for overlapped
 * I/O. Open creates the handle, starts the SRQ monitor thread on it, and then asserts REN. Writes
 * go out in chunks through DeviceIoControl and reads go through ReadFile; each waits on the shared
 * OverlappedIO event for up to Timeouts. ReadStatusByte sends a request, then blocks until the
 * monitor thread passes the answer to SRQReadStatusByteResponsed, which sets the shared
 * ReadStatusByteSync. FindResource lists device paths and builds one driver for each, taking the
 * identity fields from the path.
 */
using MELTETIX.Drivers.NFUSBTMCLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace MELTETIX.Drivers
{
  public class NFUSBTMC : Driver, SRQ.IObserver
  {
    public readonly string ResourceName;
    public readonly int WRITE_BUFFER_BYTES = 1024;

    private int m_Handle = -1;
    private OverlappedIO m_OverlappedIO = new OverlappedIO();
    private int m_RecvBufferSize = 1024;
    private SRQ m_SRQ = new SRQ();
    private ReadStatusByteSync m_ReadStatusByteSync = new ReadStatusByteSync();

    public NFUSBTMC(string resource_name)
      : base("NFUSBTMC", Drivers.Type.Usb)
    {
      ResourceName = resource_name;
    }

    public override void Open()
    {
      m_Handle = Win32.CreateFile(ResourceName, Win32.GENERIC_READ | Win32.GENERIC_WRITE, 0, IntPtr.Zero, Win32.OPEN_EXISTING, Win32.FILE_FLAG_OVERLAPPED, 0);
      // Both the handle and the SRQ monitor must be up before REN is asserted. If either fails,
      // Open throws Win32Exception.
      if (-1 == m_Handle || !m_SRQ.Start(m_Handle, this))
      {
        throw new Win32Exception("Device Open"); //デバイスが開けませんでした。\n[%s]
      }
      ControlRen(true);
    }

    public override void Close()
    {
      // The monitor thread is stopped before the handle is closed, because that thread keeps
      // issuing requests on the handle. Setting m_Handle to -1 makes a second Close skip
      // CloseHandle.
      m_SRQ.Stop();
      if (-1 != m_Handle)
      {
        Win32.CloseHandle(m_Handle);
        m_Handle = -1;
      }
    }

    public override void Write(string val)
    {
      Write(Encoding.UTF8.GetBytes(val));
    }

    public override void Write(byte[] val)
    {
      /*
          関数説明：USBTMCのバルクOUTパイプにWriteし応答を待ちます。
          \param val データ
          \retval なし
          \attention なし
      */
      unsafe
      {
        try
        {
          fixed (byte* pch = val)
          {
            int offset = 0, size, ms;
            // Sends the data in 1024-byte chunks. For 2500 bytes the chunks are 1024, 1024 and
            // 452, and only the last one carries eom 1. A 1024-byte array goes as a single chunk
            // with eom 1. An empty array sends nothing.
            while (offset < val.Length)
            {
              size = WRITE_BUFFER_BYTES; ms = 0;
              if (offset + WRITE_BUFFER_BYTES >= val.Length)
              {
                size = val.Length - offset; ms = 1;
              }
              Write(&pch[offset], size, Convert.ToByte(ms));
              offset += size;
            }
          }
        }
        catch (System.TimeoutException e)
        {
          // Abort BulkOUT Pipe
          AbortBulk();
          throw e;
        }
      }
    }

    private unsafe void Write(byte* pbuf, int size, byte eom)
    {
      /*
          関数説明：USBTMCのバルクOUTパイプにWriteし応答を待ちます。
          \param pbuf データ
          \param size データサイズ
          \param eom EOM
          \retval なし
          \attention なし
      */
      m_OverlappedIO.Open();
      try
      {
        Drivers.NFUSBTMCLib.DEVICE_WRITE request = new DEVICE_WRITE();
        request.bEOM = eom;
        fixed (System.Threading.NativeOverlapped* olpap = &m_OverlappedIO.Status)
        {
          // A false return with last error 997 is let through, so the call can finish
          // asynchronously. Any other error throws. Completion is then awaited through the
          // overlapped event.
          if (!Win32.DeviceIoControl(new IntPtr(m_Handle), 2293769, &request, Marshal.SizeOf(request), pbuf, size, null, olpap) &&
            997 != Marshal.GetLastWin32Error())
          {
            throw new Win32Exception("Write"); //書込み失敗 : Write()
          }
          // Wait returns the number of bytes transferred. Anything short of the whole chunk is
          // reported as a timeout.
          if (size != m_OverlappedIO.Wait(new IntPtr(m_Handle), Timeouts))
          {
            throw new System.TimeoutException();
          }
        }
      }
      finally
      {
        // The event is closed after every chunk, and the next chunk's Open creates a new one.
        m_OverlappedIO.Close();
      }
    }

    public override unsafe string Read()
    {
      /*
      読み出しを行います。
      */
      byte[] buf = new byte[m_RecvBufferSize];
      int ret = 0;
      if (!m_OverlappedIO.Open())
      {
        throw new Win32Exception("Read"); // ："読込み失敗 : Read()"
      }
      try
      {
        fixed (byte* pch = buf)
        {
          fixed (System.Threading.NativeOverlapped* olpap = &m_OverlappedIO.Status)
          {
            // One byte of the buffer is left unused, so each call reads at most 1023 bytes.
            if (!Win32.ReadFile(new IntPtr(m_Handle), pch, System.Convert.ToUInt32(buf.Length - 1), null, olpap) &&
              997 != System.Runtime.InteropServices.Marshal.GetLastWin32Error())
            {
              throw new Win32Exception("Read"); //読込み失敗 : Read()
            }
            ret = m_OverlappedIO.Wait(new IntPtr(m_Handle), Timeouts);
          }
        }
      }
      catch (System.TimeoutException e)
      {
        // Abort BulkIN Pipe
        AbortBulk();
        throw e;
      }
      finally
      {
        m_OverlappedIO.Close();
      }
      // Only the ret bytes actually transferred are decoded.
      return Encoding.UTF8.GetString(buf, 0, ret);
    }

    public override string Query(string val)
    {
      Write(val);
      return Read();
    }

    public override unsafe int ReadStatusByte()
    {
      /*
          関数説明：READ_STATUS_BYTEで要求したRESPONSE_READ_SYTBイベントログを取得します。
          \param なし
          \retval StatusByteの値
          \attention なし
      */
      m_ReadStatusByteSync.Reset();
      Drivers.NFUSBTMCLib.RESPONSE_READ_STB tRequest;
      int ret = 0;
      // Read_Status_Byte要求
      if (!Win32.DeviceIoControl(new IntPtr(m_Handle), 2293788,
        null, 0, &tRequest, Marshal.SizeOf(tRequest), &ret, null))
      {
        throw new Win32Exception("ReadStatusByte"); //READ_STATUS_BYTE要求失敗
      }
      // When the driver returns a full response struct, the real status byte arrives later on the
      // monitor thread, and this call waits for it. Otherwise there is no wait, and the value is
      // whatever Reset left (0) unless a response has been set meanwhile.
      if (ret == Marshal.SizeOf(tRequest))
      {
        // Read_Status_Byte応答
        if (!m_ReadStatusByteSync.Wait(tRequest, Timeouts))
        {
          // 応答がない場合
          throw new TimeoutException();
        }
      }
      return m_ReadStatusByteSync.Value;
    }

    /// <summary>
    /// SRQ notifications are received here but do nothing.
    /// </summary>
    public void SRQDetected(SRQ_NOTIFICATION val)
    {
    }
    /// <summary>
    /// Runs on the SRQ monitor thread and wakes a ReadStatusByte call that is blocked in Wait.
    /// </summary>
    public void SRQReadStatusByteResponsed(SRQ_NOTIFICATION val)
    {
      m_ReadStatusByteSync.Set(val);
    }
    public void SRQMonitorTerminated()
    {
    }

    private unsafe void ControlRen(bool isAssert)
    {
      INITATE_CLEAR tRequest;
      // isAssert becomes 1 or 0 in the request. Open passes true.
      tRequest.bAssert = Convert.ToByte(isAssert ? 1 : 0);
      int ret = 0;
      if (!Win32.DeviceIoControl(new IntPtr(m_Handle), 2293796, &tRequest, Marshal.SizeOf(tRequest), null, 0, &ret, null))
      {
        throw new Win32Exception("ControlRen"); //GPIB-USB-HS制御線[REN]への操作に失敗
      }
    }

    /// <summary>
    /// The DeviceIoControl result is ignored, so the timeout that caused the abort is still the
    /// exception the caller sees.
    /// </summary>
    private unsafe void AbortBulk()
    {
      int ret = 0;
      // Write started on BULK-OUT abort.
      Win32.DeviceIoControl(new IntPtr(m_Handle), 2293816,
        null, 0, null, 0, &ret, null);
    }

    private unsafe void AbortInt()
    {
      int ret = 0;
      // Write started on INT-IN abort.
      Win32.DeviceIoControl(new IntPtr(m_Handle), 2293820,
        null, 0, null, 0, &ret, null);
    }

    private static Driver CreateInstance(string resource_name)
    {
      Driver driver = new NFUSBTMC(resource_name);
      try
      {
        string[] vals = resource_name.Split('#');
        // Example: a second '#' part of "vid_abcd&pid_1234" gives characters 4–7 as "0xABCD" for
        // the vendor and characters 13–16 as "0x1234" for the product.
        driver.VenderID = string.Format("0x{0}", vals[1].Substring(4, 4).ToUpper());
        driver.ProductID = string.Format("0x{0}", vals[1].Substring(13, 4).ToUpper());
        driver.SerialNo = vals[2];
      }
      catch (Exception)
      {
        // Any parse failure, such as fewer than three '#' parts or a short second part, gives
        // null, and FindResource adds that null to the list.
        driver = null;
      }
      return driver;
    }

    /// <summary>
    /// Appends to the caller's list rather than replacing it. It returns the number of paths found,
    /// and that count includes any null entries.
    /// </summary>
    public static int FindResource(ref List<Driver> val)
    {
      string[] resources = ResourceManager.FindResources();
      foreach (string resource_name in resources)
      {
        val.Add(CreateInstance(resource_name));
      }
      return resources.Length;
    }
  }
}
