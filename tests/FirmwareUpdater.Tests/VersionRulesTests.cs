using System.Xml;
using MELTETIX;
using MELTETIX.Drivers;
using MELTETIX.FirmwareUpdater;
using MELTETIX.Util;
using Xunit;

public class VersionRulesTests
{
	// A family class made from the shipped configuration's node, as Configuration.CreateInstance makes it
	static Instrument Make(string name, string vid, string pid, string from = null)
	{
		XmlDocument doc = new XmlDocument();
		// Relative path: the current directory must be the test output folder, as Bench restores
		// it.
		doc.Load("FG400.FirmwareUpdate.Configuration.xml");
		XmlNode node = doc.SelectSingleNode(string.Format("//Instrument[@Name='{0}']", name));
		if (from != null) { node.SelectSingleNode("Version").Attributes["From"].Value = from; }
		// The path carries the IDs in lower case; the properties get them as "0x" plus upper case.
		Driver drv = new NFUSBTMC(string.Format(@"\\?\usb#vid_{0}&pid_{1}#S1#{{565438f2-d211-4b0e-bcaf-8af299b6f4fa}}", vid, pid));
		drv.VenderID = "0x" + vid.ToUpper();
		drv.ProductID = "0x" + pid.ToUpper();
		// Always a WF197x, whatever the name, including WF4917.
		return new WF197x(drv, node);
	}

	[Fact]
	public void NewestVersionIsTheConfigurationsAndNeedsNoUpdate()
	{
		Instrument wf = Make("WF1973", "0d4a", "0034");
		Assert.Equal("1.40", wf.NewestVersion());
		Assert.True(wf.IsNewestVersion(new IDN("NF Corporation,WF1973,A1,1.40\n")));
		Assert.False(wf.IsNewestVersion(new IDN("NF Corporation,WF1973,A1,1.20\n")));
	}

	[Fact]
	public void FromListDecidesWhichVersionsMayBeUpdated()
	{
		// With the shipped From list even 0.90 may be updated.
		Assert.True(Make("WF1973", "0d4a", "0034").IsUpdatableVersion(new IDN("NF Corporation,WF1973,A1,0.90\n")));
		// From is a space-separated list of versions.
		Instrument wf = Make("WF1973", "0d4a", "0034", "1.10 1.20");
		Assert.True(wf.IsUpdatableVersion(new IDN("NF Corporation,WF1973,A1,1.20\n")));
		Assert.False(wf.IsUpdatableVersion(new IDN("NF Corporation,WF1973,A1,1.00\n")));
	}

	[Fact]
	public void ProductNameComesFromTheUsbIdsAndMustMatchTheIdn()
	{
		// A trailing "\r\n" is accepted too.
		Assert.True(Make("WF1973", "0d4a", "0034").IsCorrectProductName(new IDN("NF Corporation,WF1973,A1,1.20\r\n")));
		// Product ID 0035 belongs to another model, so the IDN's WF1973 does not match.
		Assert.False(Make("WF1973", "0d4a", "0035").IsCorrectProductName(new IDN("NF Corporation,WF1973,A1,1.20\n")));
		// True although the maker field reads "ODM".
		Assert.True(Make("WF4917", "1706", "0103").IsCorrectProductName(new IDN("ODM,WF4917,A1,1.20\n")));
	}
}
