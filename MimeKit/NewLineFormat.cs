namespace MimeKit {
	/// <summary>
	/// An enumeration of newline formats.
	/// </summary>
	public enum NewLineFormat
	{
		/// <summary>
		/// The Unix newline format ("\n").
		/// </summary>
		Unix,

		/// <summary>
		/// The DOS newline format ("\r\n").
		/// </summary>
		Dos
	}
}
