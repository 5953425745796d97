using System;
using System.Collections.Generic;
using System.Text;
using MELTETIX;
using MELTETIX.Drivers;
using Xunit;

/// NFUSBTMC through the stand-in of stubs/
public class DriverTests
{
	static Driver Open(Bench bench)
	{
		List<Driver> found = new List<Driver>();
		// Exactly one device is listed, so index 0 is it.
		Assert.Equal(1, NFUSBTMC.FindResource(ref found));
		Assert.Equal(new[] { "0x0D4A", "0x0010", "A1" }, new[] { found[0].VenderID, found[0].ProductID, found[0].SerialNo });
		found[0].Open();
		return found[0];
	}

	[Fact]
	public void MessagesLongerThanOneWriteArriveWholeAndTheStatusByteComesThroughTheSrqThread()
	{
		using (Bench bench = new Bench(new[] { "0D4A 0010 A1 ZM2371 2.00 NF Corporation" }))
		{
			Driver drv = Open(bench);
			try
			{
				// The 3000 padding spaces make the query longer than one write.
				Assert.Equal("NF Corporation,ZM2371,A1,2.00\n", drv.Query("*IDN?" + new string(' ', 3000)));
				drv.Write(":DIAGnostic:STATus:MAINTenance:ENABle 65535");
				Assert.Equal(0, drv.ReadStatusByte() & 0x04);
				byte[] image = new byte[2500];
				new Random(1).NextBytes(image);
				// Definite-length block: "#4" means four length digits follow, "2500" is the byte
				// count, matching image.Length.
				byte[] msg = Encoding.ASCII.GetBytes(":DIAGnostic:DATA:UPDate #42500");
				Array.Resize(ref msg, msg.Length + image.Length);
				image.CopyTo(msg, msg.Length - image.Length);
				drv.Write(msg);
				// Bit 0x04 was clear before the update message and must be set after it.
				Assert.Equal(0x04, drv.ReadStatusByte() & 0x04);
				Assert.Equal("256\n", drv.Query(":DIAGnostic:STATus:MAINTenance:CONDition?"));
			}
			finally
			{
				drv.Close();
			}
		}
	}

	[Fact]
	public void ReadWithNoAnswerTimesOut()
	{
		using (Bench bench = new Bench(new[] { "0D4A 0010 A1 ZM2371 2.00 NF Corporation" }))
		{
			Driver drv = Open(bench);
			try
			{
				// Nothing has been asked, so this read has no answer and must time out after 200
				// ms.
				drv.Timeouts = 200;
				Assert.Throws<TimeoutException>(() => drv.Read());
				// Restored before querying, showing the driver still answers after a timeout.
				drv.Timeouts = 1000;
				Assert.StartsWith("NF Corporation", drv.Query("*IDN?"));
			}
			finally
			{
				drv.Close();
			}
		}
	}
}
