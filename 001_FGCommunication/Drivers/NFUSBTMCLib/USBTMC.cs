using System.Runtime.InteropServices;

namespace MELTETIX.Drivers.NFUSBTMCLib
{
  /// DeviceIoControl(2293769) の入力 : バルクOUT転送の EOM
  [StructLayout(LayoutKind.Sequential)]
  internal struct DEVICE_WRITE
  {
    public byte bEOM;
  }

  /// DeviceIoControl(2293788) の出力 : READ_STATUS_BYTE 要求の Tag
  [StructLayout(LayoutKind.Sequential)]
  internal struct RESPONSE_READ_STB
  {
    public byte bTag;
  }

  /// DeviceIoControl(2293784) の出力 : 割込みIN通知
  [StructLayout(LayoutKind.Sequential)]
  public struct SRQ_NOTIFICATION
  {
    public byte StatusByte;
  }

  /// DeviceIoControl(2293796) の入力 : REN 制御
  [StructLayout(LayoutKind.Sequential)]
  internal struct INITATE_CLEAR
  {
    public byte bAssert;
  }
}
