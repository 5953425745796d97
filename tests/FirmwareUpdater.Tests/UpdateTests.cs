using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// Update as the window runs it, against the stand-in's instruments
public class UpdateTests
{
	/// <summary>
	/// Compared exactly, both in the log and in the closing box.
	/// </summary>
	const string Success = "Write complete. Operate a software restart manually.";

	static List<string> Update(string device, string model, byte[] rom, string from = null)
	{
		using (Bench bench = new Bench(new[] { device }, Bench.Version(model, "firmware.rom", from)))
		{
			File.WriteAllBytes(Path.Combine(bench.Dir, "firmware.rom"), rom);
			List<string> log = bench.Update(model);
			if (log.Contains("<< " + Success))
			{
				// The device stores what it received in "<serial>.image"; every device here has
				// serial A1.
				Assert.Equal(rom, File.ReadAllBytes(Path.Combine(bench.Dir, "A1.image")));
			}
			return log;
		}
	}

	static byte[] Rom(int size)
	{
		byte[] rom = new byte[size];
		// Seeding with the size makes the same size always give the same bytes.
		new Random(size).NextBytes(rom);
		return rom;
	}

	[Theory]
	[InlineData("0D4A 0010 A1 ZM2371 2.00 NF Corporation", "ZM2371", 3 * 8192)]
	[InlineData("0D4A 0020 A1 EC1000SA 1.20 NF Corporation", "EC1000SA", 3 * 8192)]
	[InlineData("0D4A 0020 A1 EC1000SA 1.20 NF Corporation", "EC1000SA", 2 * 8192 + 100)] // the last piece is shorter
	[InlineData("0D4A 0021 A1 EC750SA 1.20 NF Corporation", "EC750SA", 3 * 8192)]
	[InlineData("0D4A 0021 A1 EC750SA 1.20 NF Corporation", "EC750SA", 100)]
	[InlineData("0D4A 0031 A1 WF1948 1.10 NF Corporation", "WF1948", 3 * 8192)]
	[InlineData("0D4A 0033 A1 WF1968 1.40 NF Corporation", "WF1968", 3 * 8192)]
	[InlineData("1706 0104 A1 WF4918 1.30 ODM Instruments", "WF4918", 3 * 8192)]
	public void EachFamilyWritesTheRom(string device, string model, int size)
	{
		List<string> log = Update(device, model, Rom(size));
		Assert.Contains("<< " + Success, log);
		Assert.Contains("box: " + Success + "\r\nRESTART", log);
	}

	[Theory]
	[InlineData("0D4A 0010 A1 ZM2371 2.00 NF Corporation", "ZM2371", "Firmware checksum error.")]
	[InlineData("1706 0101 A1 EC4902A 1.20 ODM Instruments", "EC4902A", "Firmware write error.")]
	[InlineData("0D4A 0030 A1 WF1947 1.10 NF Corporation", "WF1947", "Firmware checksum error.")]
	public void AnEmptyRomEndsInTheFamilysError(string device, string model, string result)
	{
		List<string> log = Update(device, model, new byte[0]);
		Assert.Contains("<< " + result, log);
		Assert.Contains("box: " + result + "\r\n", log);
	}

	[Fact]
	public void TheSameRomFileServesOneUpdateAfterAnother()
	{
		string[] devices = { "0D4A 0030 A1 WF1947 1.10 NF Corporation", "0D4A 0031 B1 WF1948 1.10 NF Corporation" };
		using (Bench bench = new Bench(devices, doc => { Bench.Version("WF1947", "firmware.rom")(doc); Bench.Version("WF1948", "firmware.rom")(doc); }))
		{
			File.WriteAllBytes(Path.Combine(bench.Dir, "firmware.rom"), Rom(100));
			// The second update reads the same file again after the first has finished with it.
			Assert.Contains("<< " + Success, bench.Update("WF1947"));
			Assert.Contains("<< " + Success, bench.Update("WF1948"));
		}
	}

	[Fact]
	public void CheckAbortsWhenUpToDateOrNotUpdatableFromTheCurrentVersion()
	{
		// The whole log is a single box: no Exit event, so nothing is written.
		Assert.Equal(new[] { "box: Already up to date." }, Update("0D4A 0034 A1 WF1973 1.40 NF Corporation", "WF1973", Rom(100)));
		Assert.Equal(new[] { "box: This command does not perform on a connected device." },
			Update("0D4A 0034 A1 WF1973 1.10 NF Corporation", "WF1973", Rom(100), "1.20 1.30"));
	}
}
