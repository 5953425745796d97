namespace MELTETIX.Util
{
	/// The answer to *IDN? : "maker,model,serial,version"
	public class IDN
	{
		public string Text = "";
		public string ProductName = "";
		public string Version = "";

		public IDN()
		{
		}

		public IDN(string val)
		{
			// Fields missing from a short answer stay empty; "X,WF1947" sets ProductName only.
			Text = val.TrimEnd('\r', '\n');
			string[] vals = Text.Split(',');
			if (vals.Length > 1) { ProductName = vals[1].Trim(); }
			if (vals.Length > 3) { Version = vals[3].Trim(); }
		}

		public static void Split(string val, ref IDN idn)
		{
			idn = new IDN(val);
		}
	}
}
