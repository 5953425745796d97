/*
 * Wraps one NativeOverlapped whose event is created for each transfer. Open makes an auto-reset
 * event, and the caller starts overlapped I/O using Status. Wait blocks on the event and collects
 * the byte count, and Close releases the event. Callers pin Status while the I/O is outstanding.
 */
using System;
using System.Runtime.InteropServices;

namespace MELTETIX.Drivers.NFUSBTMCLib
{
  internal class OverlappedIO
  {
    public System.Threading.NativeOverlapped Status;

    public OverlappedIO()
    {
    }

    ///
    /// 関数説明：OVERLAPPED構造体の初期化を行います。
    /// \param なし
    /// \retval true:初期化成功, false:初期化失敗
    /// \attention なし
    ///
    public unsafe bool Open()
    {
      Status.EventHandle = Win32.CreateEvent(IntPtr.Zero, false, false, null);
      return Status.EventHandle != IntPtr.Zero;
    }
    public unsafe int Wait(IntPtr handle, int milliseconds)
    {
      int n = 0;
      fixed (System.Threading.NativeOverlapped* olpap = &Status)
      {
        // 終了待ち wait for termination
        if (0 != Win32.WaitForSingleObject(Status.EventHandle, milliseconds))
        {
          // Any nonzero wait result, whether a timeout or a failure, is reported as
          // TimeoutException.
          throw new TimeoutException();
        }

        // overlapped終了(結果取得)
        if (!Win32.GetOverlappedResult(handle, olpap, &n, true))
        {
          throw new Exception(String.Format("GetOverlappedResult error {0}", Marshal.GetLastWin32Error()));
        }
      }
      return n;
    }

    ///
    /// 関数説明：OVERLAPPED構造体の解放処理を行います。
    /// \param なし
    /// \retval なし
    /// \attention なし
    ///
    public unsafe void Close()
    {
      if (Status.EventHandle != IntPtr.Zero)
      {
        Win32.CloseHandle((int)Status.EventHandle);
        Status.EventHandle = IntPtr.Zero;
      }
    }
    /// <summary>
    /// Signals the event first so that anything waiting on it wakes, then closes it.
    /// </summary>
    public unsafe void Cleanup()
    {
      if (Status.EventHandle != IntPtr.Zero)
      {
        Win32.SetEvent(Status.EventHandle);
      }
      Close();
    }
  }
}
