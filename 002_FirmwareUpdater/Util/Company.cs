namespace MELTETIX.Util
{
	/// <summary>
	/// VenderID is compared by string equality, so its exact spelling matters.
	/// </summary>
	public static class Company
	{
		/// NF Corporation's USB vendor ID, in the form NFUSBTMC gives a driver ("0x" and four upper-case hex digits)
		public static readonly string VenderID = "0x0D4A";
	}
}
