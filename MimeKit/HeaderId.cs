namespace MimeKit {
	/// <summary>
	/// An enumeration of the known header fields.
	/// </summary>
	public enum HeaderId
	{
		/// <summary>
		/// A header field that is not known.
		/// </summary>
		Unknown,

		/// <summary>
		/// The From header field.
		/// </summary>
		From,

		/// <summary>
		/// The To header field.
		/// </summary>
		To,

		/// <summary>
		/// The Subject header field.
		/// </summary>
		Subject,

		/// <summary>
		/// The Autocrypt-Setup-Message header field.
		/// </summary>
		AutocryptSetupMessage
	}
}
