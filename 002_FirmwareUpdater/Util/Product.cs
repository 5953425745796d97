namespace MELTETIX.Util
{
	/// NF Corporation's instruments: model name and USB product ID ("0x" and four upper-case hex digits)
	public class Product
	{
		public readonly string Name;
		public readonly string ID;

		/// <summary>
		/// The constructor is private, so the fields below are the only instances.
		/// </summary>
		private Product(string name, string id)
		{
			Name = name;
			ID = id;
		}

		/// <summary>
		/// IDs are compared as strings with Driver.ProductID, so keep the exact "0x" upper-case
		/// form; a lower-case digit would never match.
		/// </summary>
		public static readonly Product ZM2371 = new Product("ZM2371", "0x0010");
		public static readonly Product ZM2372 = new Product("ZM2372", "0x0011");
		public static readonly Product ZM2375 = new Product("ZM2375", "0x0012");
		public static readonly Product ZM2376 = new Product("ZM2376", "0x0013");
		public static readonly Product EC1000SA = new Product("EC1000SA", "0x0020");
		public static readonly Product EC750SA = new Product("EC750SA", "0x0021");
		public static readonly Product WF1947 = new Product("WF1947", "0x0030");
		public static readonly Product WF1948 = new Product("WF1948", "0x0031");
		public static readonly Product WF1967 = new Product("WF1967", "0x0032");
		public static readonly Product WF1968 = new Product("WF1968", "0x0033");
		public static readonly Product WF1973 = new Product("WF1973", "0x0034");
		public static readonly Product WF1974 = new Product("WF1974", "0x0035");
	}
}
