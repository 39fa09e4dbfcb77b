namespace MimeKit.Text {
	/// <summary>
	/// An enumeration of text formats.
	/// </summary>
	public enum TextFormat
	{
		/// <summary>
		/// The plain text format.
		/// </summary>
		Plain,

		/// <summary>
		/// The HTML text format.
		/// </summary>
		Html,

		/// <summary>
		/// The Markdown text format.
		/// </summary>
		Markdown
	}
}
