namespace MimeKit.Utils {
	/// <summary>
	/// The reason why <see cref="SmtpUtf8AddressValidator"/> rejected an address.
	/// </summary>
	public enum SmtpUtf8AddressError
	{
		/// <summary>
		/// The address is valid.
		/// </summary>
		None,

		/// <summary>
		/// The local-part is longer than 64 octets.
		/// </summary>
		LocalPartTooLong,

		/// <summary>
		/// A domain label is longer than 63 octets.
		/// </summary>
		LabelTooLong,

		/// <summary>
		/// The domain is longer than 255 octets.
		/// </summary>
		DomainTooLong,

		/// <summary>
		/// The address is longer than 254 octets.
		/// </summary>
		AddressTooLong
	}
}
