/*
 * Runs a background thread that keeps a status request pending on the device handle and reports
 * each completion to an observer. Start creates a terminate event and the overlapped event,
 * records the handle and the observer, then starts the thread. Stop signals the terminate event,
 * joins the thread and frees both events. A completion with status byte 1 goes to SRQDetected and
 * any other to SRQReadStatusByteResponsed. SRQMonitorTerminated is called once the loop exits.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace MELTETIX.Drivers.NFUSBTMCLib
{
  internal class SRQ
  {    
    public interface IObserver
    {
      void SRQDetected(Drivers.NFUSBTMCLib.SRQ_NOTIFICATION val);
      void SRQReadStatusByteResponsed(Drivers.NFUSBTMCLib.SRQ_NOTIFICATION val);
      void SRQMonitorTerminated();
    }
    public SRQ()
    {
    }

    public unsafe bool Start(int handle, IObserver obs)
    {
      m_Terminate = (int)Win32.CreateEvent(IntPtr.Zero, false, false, null);
      if (m_Terminate == 0 || !m_OverlappedIO.Open())
      {
        return false;
      }
      m_Observer = obs;
      m_Handle = handle;
      m_Thread = new Thread(new ThreadStart(Run));
      m_Thread.Start();
      return true;
    }

    public void Stop()
    {
      // Join returns only after Run has seen the terminate event, so the events are not closed
      // while the thread still waits on them.
      Win32.SetEvent(new IntPtr(m_Terminate));
      if (m_Thread != null) m_Thread.Join();
      m_OverlappedIO.Close();
      Win32.CloseHandle(m_Terminate);
      m_Terminate = -1;
      m_Handle = -1;
    }

    private unsafe void Run()
    {
      SRQ_NOTIFICATION response = new SRQ_NOTIFICATION();
      // The handle array is built once, so both events must exist before the thread starts, which
      // Start ensures.
      IntPtr[] handles = { m_OverlappedIO.Status.EventHandle, new IntPtr(m_Terminate) };
      fixed (System.Threading.NativeOverlapped* olpap = &m_OverlappedIO.Status)
      {
        fixed (IntPtr* p = handles)
        {
          while (true)
          {
            //Response Statuc Read要求
            Win32.DeviceIoControl(new IntPtr(m_Handle), 2293784, null, 0, &response,
              Marshal.SizeOf(response), null, olpap);

            // ResponseStaus Byte 監視
            uint status = Win32.WaitForMultipleObjects(2, p, false, -1);
            // With the overlapped event listed first, a completion wins when both events are
            // signalled. Any result other than 0 or 1 loops around and reissues the request.
            if (status == 0)
            { // イベント受信
              if (1 == response.StatusByte)
              { // SRQ通知
                m_Observer.SRQDetected(response);
              }
              else
              { // READ_STATUS_BYTE応答
                m_Observer.SRQReadStatusByteResponsed(response);
              }
            }
            else if (1 == status)
            { // 終了要求あり
              break; // Thread Termination
            }
          }
          m_Observer.SRQMonitorTerminated();
        }
      }
    }

    private Thread m_Thread;
    private SRQ.IObserver m_Observer;
    private int m_Handle = -1;
    private int m_Terminate = -1;
    private OverlappedIO m_OverlappedIO = new OverlappedIO();
  }
}
