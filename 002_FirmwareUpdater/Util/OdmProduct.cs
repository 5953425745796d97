namespace MELTETIX.Util
{
	/// Instruments made for another company (ODM): they carry that company's USB vendor ID
	public class OdmProduct
	{
		public readonly string Name;
		public readonly string VID;
		public readonly string PID;

		private OdmProduct(string name, string vid, string pid)
		{
			Name = name;
			VID = vid;
			PID = pid;
		}

		public static readonly OdmProduct EC4902A = new OdmProduct("EC4902A", "0x1706", "0x0101");
		public static readonly OdmProduct EC4919 = new OdmProduct("EC4919", "0x1706", "0x0102");
		public static readonly OdmProduct WF4917 = new OdmProduct("WF4917", "0x1706", "0x0103");
		public static readonly OdmProduct WF4918 = new OdmProduct("WF4918", "0x1706", "0x0104");

		/// <summary>
		/// A new model must be added here too, or isOdmProduct will not find it.
		/// </summary>
		private static readonly OdmProduct[] s_Products = { EC4902A, EC4919, WF4917, WF4918 };

		/// <summary>
		/// Both IDs must match exactly as strings. A pair with a different case or format, or with
		/// null, gives false.
		/// </summary>
		public static bool isOdmProduct(string vid, string pid)
		{
			foreach (OdmProduct p in s_Products)
			{
				if (p.VID == vid && p.PID == pid) { return true; }
			}
			return false;
		}
	}
}
