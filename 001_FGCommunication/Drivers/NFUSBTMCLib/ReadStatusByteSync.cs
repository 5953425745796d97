using System.Threading;

namespace MELTETIX.Drivers.NFUSBTMCLib
{
  internal class ReadStatusByteSync
  {
    public byte Value { get { return m_Value; } }

    public ReadStatusByteSync()
    {
    }

    ///
    /// 関数説明：Read Status Byte要求前に初期化を行います。
    /// \param なし
    /// \retval なし
    /// \attention なし
    ///
    public void Reset()
    {
      // The manual-reset event stays signaled until reset, so this must run before each request or
      // Wait returns at once.
      m_WaitReadStatusByte.Reset();
      m_Value = 0;
      m_Request.bTag = 0;
    }

    ///
    /// 関数説明：Read Status Byte応答を待ちます。
    /// \param request 要求Tag番号
    /// \param millisecondsTimeout タイムアウト(ms)
    /// \retval true: 成功, false: タイムアウト
    /// \attention なし
    ///
    public bool Wait(RESPONSE_READ_STB request, int millisecondsTimeout)
    {
      m_Request = request;
      return m_WaitReadStatusByte.WaitOne(millisecondsTimeout, false);
    }

    public void Set(SRQ_NOTIFICATION srq)
    {
      m_Value = srq.StatusByte;
      // Value is stored before signaling so the released waiter reads it.
      m_WaitReadStatusByte.Set();
    }

    ///
    /// 関数説明：解放処理を行います。
    /// \param なし
    /// \retval なし
    /// \attention なし
    ///
    public void Cleanup()
    {
      // Releases a blocked Wait, which then returns true.
      m_WaitReadStatusByte.Set();
    }

    private byte m_Value;
    private RESPONSE_READ_STB m_Request;
    private ManualResetEvent m_WaitReadStatusByte = new ManualResetEvent(false);
  }
}
