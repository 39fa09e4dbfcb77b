namespace MimeKit {
	/// <summary>
	/// A leaf part holding content.
	/// </summary>
	public class MimePart : MimeEntity
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="MimePart"/> class.
		/// </summary>
		/// <param name="mediaType">The media type.</param>
		/// <param name="subtype">The media subtype.</param>
		public MimePart (string mediaType, string subtype) : base (mediaType, subtype)
		{
		}

		/// <summary>
		/// Get or set the content.
		/// </summary>
		/// <value>The content.</value>
		public IMimeContent Content { get; set; }

		/// <summary>
		/// Get or set the content disposition.
		/// </summary>
		/// <value>The content disposition, or <c>null</c>.</value>
		public ContentDisposition ContentDisposition { get; set; }

		/// <summary>
		/// Get or set the file name, kept in the content disposition (an attachment one is made if
		/// there is none).
		/// </summary>
		/// <value>The file name, or <c>null</c>.</value>
		public string FileName {
			get { return ContentDisposition?.FileName; }
			set {
				ContentDisposition ??= new ContentDisposition (ContentDisposition.Attachment);
				ContentDisposition.FileName = value;
			}
		}
	}
}
