namespace MimeKit.Text {
	/// <summary>
	/// The Markdown syntax that <see cref="HtmlToMarkdown"/> uses for hard line breaks.
	/// </summary>
	/// <remarks>
	/// The Markdown syntax used for hard line breaks.
	/// </remarks>
	public enum MarkdownHardBreak
	{
		/// <summary>
		/// A backslash at the end of the line.
		/// </summary>
		Backslash,

		/// <summary>
		/// Two spaces at the end of the line.
		/// </summary>
		TwoSpaces
	}
}
