namespace FenraLor
{
	/// <summary>
	/// The explicit numeric values fix each member's integer code, so reordering the members does
	/// not change them.
	/// </summary>
	public enum AddressType
	{
        Abbreviated = 6,
        Alphanumeric = 5,
        International = 1,
        NetworkSpecific = 3,
        National = 2,
        Subscriber = 4,
        Unknown = 0
	}
	
	public struct PhoneAddress
	{
		public AddressType AddressType;
        public string Address;
	}

	/// <summary>
	/// Callback signature shared across the phone code: a result code.
	/// </summary>
	public delegate void TellParentResult(int nres);
}
