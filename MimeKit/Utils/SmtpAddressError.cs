namespace MimeKit.Utils {
	/// <summary>
	/// The reason why <see cref="SmtpAddressValidator"/> rejected an address.
	/// </summary>
	public enum SmtpAddressError
	{
		/// <summary>
		/// The address is valid.
		/// </summary>
		None,

		/// <summary>
		/// The address is not a syntactically valid addr-spec.
		/// </summary>
		Syntax,

		/// <summary>
		/// The address contains a non-ASCII character.
		/// </summary>
		NonAscii,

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
