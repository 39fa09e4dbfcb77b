namespace MimeKit.Text {
	/// <summary>
	/// How <see cref="HtmlToMarkdown"/> represents HTML images.
	/// </summary>
	/// <remarks>
	/// The members are contiguous from <see cref="LinkOnly"/> to <see cref="PreserveRaw"/>.
	/// </remarks>
	public enum MarkdownImageMode
	{
		/// <summary>
		/// Write an image as a Markdown image link.
		/// </summary>
		LinkOnly,

		/// <summary>
		/// Write only the alternate text of an image.
		/// </summary>
		Alt,

		/// <summary>
		/// Write nothing for an image.
		/// </summary>
		Omit,

		/// <summary>
		/// Preserve the image as written.
		/// </summary>
		PreserveRaw
	}
}
