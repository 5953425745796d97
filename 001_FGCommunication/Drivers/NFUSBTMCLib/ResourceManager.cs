/*
 * Lists the device-interface paths of present devices registered under a fixed interface class
 * GUID, using the SetupAPI enumerate-then-query pattern. Indices are enumerated from 0 until
 * enumeration fails. For each interface the detail is fetched twice: once to learn its size, and
 * again into a buffer from which the path string is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MELTETIX.Drivers.NFUSBTMCLib
{
  internal class ResourceManager
  {
    public static Guid GUID
    {
      get
      {
        return new Guid(
          0x565438f2,
          0xd211,
          0x4b0e,
          0xbc,
          0xaf,
          0x8a,
          0xf2,
          0x99,
          0xb6,
          0xf4,
          0xfa);
      }
    }

    public static string[] FindResources()
    {
      List<string> devices = new List<string>();

      Guid guidUsbTmc = GUID;
      int requiredSize = 0;
      IntPtr pbuf;
      IntPtr hDevInfos = default(IntPtr);
      Win32.SP_DEVICE_INTERFACE_DATA interfaceDatum = new Win32.SP_DEVICE_INTERFACE_DATA();
      bool quit = false, res = false;
      int i = 0;
      hDevInfos = Win32.SetupDiGetClassDevs(ref guidUsbTmc, null, 0, Win32.DIGCF_DEVICEINTERFACE | Win32.DIGCF_PRESENT);
      do
      {
        interfaceDatum.cbSize = Marshal.SizeOf(interfaceDatum);
        res = Win32.SetupDiEnumDeviceInterfaces(hDevInfos, 0, ref guidUsbTmc, i, ref interfaceDatum);
        if (!res)
        {
          quit = true;
        }
        else
        {
          // パス名の必要なバッファサイズを取得
          Win32.SetupDiGetDeviceInterfaceDetail(hDevInfos, ref interfaceDatum, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
          // パス名フルサイズ：4byte＋パス名サイズ
          pbuf = Marshal.AllocHGlobal(requiredSize);
          // cbSize must describe the fixed detail header, not the whole buffer. That is 4 bytes
          // for the field plus one character, which gives 6 with 2-byte characters.
          Marshal.WriteInt32(pbuf, 4 + Marshal.SystemDefaultCharSize);
          // パス名設定
          Win32.SetupDiGetDeviceInterfaceDetail(hDevInfos, ref interfaceDatum, pbuf, requiredSize, ref requiredSize, IntPtr.Zero);
          // パス名取得
          IntPtr pPath = new IntPtr(pbuf.ToInt64() + 4);
          devices.Add(Marshal.PtrToStringAuto(pPath));
          // メモリ解放
          Marshal.FreeHGlobal(pbuf);
        }
        i++;
      } while (!quit);
      Win32.SetupDiDestroyDeviceInfoList(hDevInfos);

      return devices.ToArray();
    }
  }
}
