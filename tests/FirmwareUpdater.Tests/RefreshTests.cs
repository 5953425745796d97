using System.IO;
using System.Threading;
using MELTETIX.Util;
using Xunit;

public class RefreshTests
{
	[Fact]
	public void RefreshListsTheInstrumentsBySeries()
	{
		string[] devices =
		{
			"0D4A 0010 A1 ZM2371 2.00 NF Corporation",
			"0D4A 0034 B1 WF1973 1.30 NF Corporation",
			"0D4A 0035 B2 WF1974 1.30 NF Corporation",
			"1706 0103 C1 WF4917 1.30 ODM Instruments",
			"0D4A 0020 D1 EC1000SA 1.20 NF Corporation",
			"0D4A 0011 E1 ZM2371 2.00 NF Corporation",      // *IDN? model disagrees with its product ID
			"0D4A 0030 F1 WF1947 1.10 NF Corporation",      // disabled in the configuration
			"04B4 0010 G1 XY100 1.00 Another Maker",        // another vendor
		};
		using (Bench bench = new Bench(devices, doc =>
		{
			doc.SelectSingleNode("//Instrument[@Name='WF1947']").Attributes["Enabled"].Value = "False";
			// With the IDs shared, C1 must still be listed as WF4917, not WF1968.
			doc.SelectSingleNode("//Instrument[@Name='WF1968']").Attributes["ProductID"].Value = "0x0103"; // WF4917's ODM product ID too
		}))
		{
			bench.Start();
			Assert.Equal(new[] { "ZM/ZM2371 - A1", "FG/WF1973 - B1", "FG/WF1974 - B2", "FG/WF4917 - C1", "EC/EC1000SA - D1" }, bench.Tree());
			Assert.StartsWith("Product: FG400 Firmware Updater", bench.Log);
		}
	}

	[Fact]
	public void AStartWithoutTheConfigurationSaysWhyAndTheClockStillRuns()
	{
		using (Bench bench = new Bench(new string[0]))
		{
			// Deleted after the constructor wrote it, before the window opens.
			File.Delete(Path.Combine(bench.Dir, "FG400.FirmwareUpdate.Configuration.xml"));
			bench.Start();
			Assert.Contains("FG400.FirmwareUpdate.Configuration.xml", Assert.Single(bench.Boxes));
			// Waits over a second so the clock has ticked at least once.
			Thread.Sleep(1000);
			Assert.NotEqual("", bench.Clock);
		}
	}
}
