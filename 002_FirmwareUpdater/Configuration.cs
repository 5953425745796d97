/*
 * Builds the list of connected instruments that an update can target. The constructor fills a
 * name-to-type map from each instrument class's Mapping. Load then reads the XML file into
 * m_Context. FindResource matches each USB-TMC driver by vendor and product ID against enabled
 * Instrument entries in that XML, and creates the mapped class by reflection. Load must run before
 * FindResource or Title, since both query the loaded document.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using MELTETIX.Util;
using MELTETIX.Drivers;
using Type = System.Type;

namespace MELTETIX.FirmwareUpdater
{
	public class Configuration
	{
		public readonly string	FileName = "FG400.FirmwareUpdate.Configuration.xml";
		private XmlDocument			m_Context = new XmlDocument();
		/// <summary>
		/// Keys are the XML Name attribute values; Dictionary.Add throws on a duplicate key, so two
		/// Mapping calls registering one name make the constructor fail.
		/// </summary>
		private Dictionary<string, Type> m_Instruments = new Dictionary<string,Type>();

		public Configuration()
		{
			ZM237x	.Mapping(ref m_Instruments);
			EC1000SA.Mapping(ref m_Instruments);
			EC750SA	.Mapping(ref m_Instruments);
			WF197x	.Mapping(ref m_Instruments);
			WF194x	.Mapping(ref m_Instruments);
			WF196x	.Mapping(ref m_Instruments);
		}

		public string Title
		{
			get
			{
				try { return m_Context.SelectSingleNode("//Title").InnerText; }
				catch {}
				return null;
			}
		}

		public List<Instrument> FindResource()
		{
			List<Instrument> l = new List<Instrument>();
			List<Driver> drv = FindDriverResource();
			foreach (Driver d in drv)
			{
				try
				{
					// Any exception while matching one driver, such as a missing node or an
					// unregistered name, skips only that driver.
					if (d.VenderID == Company.VenderID)
					{
						XmlNodeList nds = m_Context.SelectNodes(string.Format("//MELTETIX/Instruments/Instrument[@ProductID='{0}' and @Enabled='True']", d.ProductID));
						foreach(XmlNode nd in nds)
						{
							if (nd.Attributes["ProductID"].Value == d.ProductID)
							{
								l.Add(CreateInstance(d, nd));
							}
						}
					}
					else if (OdmProduct.isOdmProduct(d.VenderID, d.ProductID))
					{
						XmlNode en = m_Context.SelectSingleNode(string.Format("//Manufacturer[@VenderID='{0}']", d.VenderID));
						// ODM entries sit under a Manufacturer element keyed by vendor ID; if no
						// enabled Instrument node matches, the null node throws in CreateInstance
						// and the catch skips the driver.
						l.Add(CreateInstance(d, en.SelectSingleNode(string.Format("Instrument[@ProductID='{0}' and @Enabled='True']", d.ProductID))));
					}
				}
				catch (Exception)
				{
				}
			}
			return l;
		}

		private List<Driver> FindDriverResource()
		{
			List<Driver> lst = new List<Driver>();
			try
			{
				// A missing native driver library gives an empty list instead of an error.
				NFUSBTMC.FindResource(ref lst);
			}
			catch (DllNotFoundException)
			{
			}
			return lst;
		}

		private Instrument CreateInstance(Driver drv, XmlNode n)
		{
			Instrument obj = null;
			// An unregistered Name throws KeyNotFoundException, which FindResource's catch
			// absorbs.
			Type type = m_Instruments[n.Attributes["Name"].Value];
			if (type != null)
			{
				// The target class needs a constructor taking (Driver, XmlNode), as ZM237x has.
				obj = (Instrument)Activator.CreateInstance(type, new object[] { drv, n });
			}
			return obj;
		}

		public void Save()
		{
		}
		public void Load()
		{
			this.m_Context.Load(this.FileName);
		}
	}
}
