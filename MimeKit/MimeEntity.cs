namespace MimeKit {
	/// <summary>
	/// A part of a message body.
	/// </summary>
	public abstract class MimeEntity
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="MimeEntity"/> class.
		/// </summary>
		/// <param name="mediaType">The media type.</param>
		/// <param name="mediaSubtype">The media subtype.</param>
		protected MimeEntity (string mediaType, string mediaSubtype)
		{
			ContentType = new ContentType (mediaType, mediaSubtype);
		}

		/// <summary>
		/// Get the content type.
		/// </summary>
		/// <value>The content type.</value>
		public ContentType ContentType { get; }
	}
}
