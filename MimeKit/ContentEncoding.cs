namespace MimeKit {
	/// <summary>
	/// An enumeration of content transfer encodings.
	/// </summary>
	public enum ContentEncoding
	{
		/// <summary>
		/// The default encoding: the content is stored as is.
		/// </summary>
		Default
	}
}
