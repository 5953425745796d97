/*
 * Base for a device being updated; it is itself the ordered list of update steps, which each
 * subclass fills in Factory. It holds the driver and the XML configuration node that supply
 * identity queries, the target version and the image path. The version checks compare a parsed
 * *IDN? reply against the Version node's attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MELTETIX.FirmwareUpdater
{
	public abstract class Instrument : List<Action>
	{
		private Driver m_Driver;
		private XmlNode m_Context;

		abstract protected void Factory();
		abstract public string SeriesName { get; }
		abstract public string ProductName { get; }

		public Instrument(Driver drv, XmlNode ctx)
		{
			m_Driver = drv;
			m_Context = ctx;
		}

		public string SerialNo { get { return m_Driver.SerialNo; } }
		public Driver Driver { get { return m_Driver; } }

		public virtual bool Start()
		{
			return true;
		}

		public virtual void Open()
		{
			m_Driver.Open();
		}

		public virtual void Close()
		{
			m_Driver.Close();
		}

		public virtual string IDN()
		{
			return m_Driver.Query("*IDN?");
		}

		public virtual int OperationConditionRegister()
		{
			// Convert.ToInt32 throws on a reply that is not plain integer text.
			return Convert.ToInt32(m_Driver.Query(":STAT:OPER:COND?"));
		}

		public virtual string NewestVersion()
		{
			return m_Context.SelectSingleNode("Version").Attributes["ID"].Value;
		}

		public virtual bool IsNewestVersion(Util.IDN idn)
		{
			return NewestVersion() == idn.Version;
		}

		/// <summary>
		/// A missing From attribute or "*" allows any current version. Otherwise this is a
		/// substring test, so From="1.00,1.01" accepts a device at 1.01.
		/// </summary>
		public virtual bool IsUpdatableVersion(Util.IDN idn)
		{
			XmlAttribute attr = m_Context.SelectSingleNode("Version").Attributes["From"];
			return ((attr == null) || (attr.Value == "*") || (attr.Value.Contains(idn.Version)));
		}

		public virtual bool IsCorrectProductName(Util.IDN idn)
		{
			return ProductName == idn.ProductName;
		}

		/// <summary>
		/// Returns an empty string when the configuration has no Version/Image node.
		/// </summary>
		public virtual string GetROMFileName()
		{
			string fName = "";
			XmlNode node = m_Context.SelectSingleNode("Version/Image");
			if(node != null)
			{
				fName = node.InnerText;
			}
			return fName;
		}
	}
}
