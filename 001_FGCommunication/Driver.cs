/*
 * Abstract base for an instrument connection. Subclasses supply open, close, write, read, query
 * and status-byte reading. The base keeps the name, the connection type and settable vendor,
 * product and serial strings. The identity strings start empty and the type starts as Unknown
 * until the constructor sets it.
 */
using System;

namespace MELTETIX
{
  public abstract class Driver
  {
    public readonly string Name;

    public Drivers.Type Type { get { return m_Type; } }

    public string VenderID
    {
      get
      {
        return m_VenderID;
      }
      set
      {
        m_VenderID = value;
      }
    }

    public string ProductID
    {
      get
      {
        return m_ProductID;
      }
      set
      {
        m_ProductID = value;
      }
    }

    public string SerialNo
    {
      get
      {
        return m_SerialNo;
      }
      set
      {
        m_SerialNo = value;
      }
    }

    /// <summary>
    /// Millisecond limit that the USB driver passes to every overlapped wait. It defaults to 1000,
    /// and a subclass may override it.
    /// </summary>
    public virtual int Timeouts
    {
      get
      {
        return m_Timeouts;
      }
      set
      {
        m_Timeouts = value;
      }
    }

    public abstract void Open();
    public abstract void Close();
    public abstract void Write(string val);
    public abstract void Write(byte[] val);
    public abstract string Read();
    public abstract string Query(string val);
    public abstract int ReadStatusByte();

    public Driver(string name, Drivers.Type type)
    {
      Name = name;
      m_Type = type;
    }

    private string m_VenderID = "";
    private string m_ProductID = "";
    private string m_SerialNo = "";
    private int m_Timeouts = 1000;
    private Drivers.Type m_Type = Drivers.Type.Unknown;
  }
}
